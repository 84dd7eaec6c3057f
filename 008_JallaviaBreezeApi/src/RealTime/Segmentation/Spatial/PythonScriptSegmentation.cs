/*
 * Hands segmentation to a Python script through a PythonWorker built in Init from the
 * "interpreter" and "file" parameters. Perform copies the base area's frame data into a pooled
 * float buffer, sends it to the worker, and writes the returned values into the segmentation
 * matrix in the order ForEveryPixel visits the base area, then identifies objects.
 * PixelCountWithSampleInLine does the same for one frame, flattening its float matrices and
 * turning each positive result into a line flag. Both methods dereference the worker, so Init must
 * run first, and CleanUp releases it.
 */
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Descriptor.Python;
using Jallavia.Breeze.Api.RealTime.Frames;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using Jallavia.Breeze.Api.RealTime.Strategy;
using Jallavia.Breeze.Api.Util.Image;
using Jallavia.Breeze.Api.Util.Matrix;

namespace Jallavia.Breeze.Api.RealTime.Segmentation.Spatial
{
    public class PythonScriptSegmentation : AbstractHolderSegmentation
    {
        private readonly FileParameter _selectedFile;
        private readonly FileParameter _interpreterFile;

        /// <summary>
        /// Stored in Init and used by GetRealtimeFrame to pick the holder's frame; it is null
        /// before Init.
        /// </summary>
        private RtModuleHolder? _holder;
        private PythonWorker? _worker;

        // Constructor
        public PythonScriptSegmentation(AbstractSegmentationInfo info)
            : base(info, 50)
        {
            AddParameter(_selectedFile = new FileParameter("file"));
            AddParameter(_interpreterFile = new FileParameter("interpreter"));

            AddOutput("value");
        }

        // Initialize (reads configuration)
        public override void Init(RtWorkflow workflow, WorkflowInfo workflowInfo, FunctionTreeNode node, RtModuleHolder holder)
        {
            base.Init(workflow, workflowInfo, node, holder);
            workflow.EnsureSampleAverageSupportedForSegmentation();

            _holder = holder;

            // Lists every band index, for example [0, 1, 2, 3] for four bands; reading Value
            // throws if the workflow reports no band count.
            IncIdxArray = Enumerable.Range(0, workflowInfo.BandCount!.Value).ToArray();

            _worker = new PythonWorker(_interpreterFile.ValueStr, _selectedFile.ValueStr);
        }

        // Perform (calls Python directly)
        public override SpatialObjectList Perform(RtFramesAndRefs framesAndRefs, ISpatialObject baseArea, string segmentationId)
        {
            SegmentationMatrix segmentationMatrix = GetOrCreate(segmentationId, framesAndRefs.Frames)!;

            var frame = framesAndRefs.Frames.ReferenceOrRawFrameList();
            // With no frame data, the matrix is analysed without writing any script results into
            // it.
            if (frame is null || frame.Count == 0)
            {
                return IdentifyAndAnalyseObjects(segmentationMatrix);
            }
            int bandCount = frame.BandCount!.Value;
            // Counts floats, not bytes: 100 frames × 3 bands × 640 pixels gives 192000 floats.
            int frameByteLength = frame.Count * bandCount * frame.Width!.Value;
            float[] frameBufferRented = ArrayPool<float>.Shared.Rent(frameByteLength);
            try
            {
                // The rented array can be longer than requested, so only the length CopyTo reports
                // is passed on.
                int length = frame.CopyTo(frameBufferRented, baseArea);
                Span<float> frameSpan = frameBufferRented.AsSpan(0, length);

                float[] result = _worker!.ProcessFrame(frameSpan, bandCount);
                // Running index into the script's result, advanced once per visited pixel.
                int holder = 0;
                baseArea.ForEveryPixel((x, y) =>
                {
                    if (holder < result.Length)
                    {
                        // Indices are shifted by one, matching a one-cell margin around the
                        // matrix; if the script returns fewer values than there are pixels, the
                        // remaining cells keep their contents.
                        segmentationMatrix.Data[y + 1][x + 1] = (int)result[holder++];
                    }
                });
            }
            finally
            {
                // The buffer goes back to the pool even when the script call throws.
                ArrayPool<float>.Shared.Return(frameBufferRented);
            }

            return IdentifyAndAnalyseObjects(segmentationMatrix);
        }

        public override RtFrame GetRealtimeFrame(RtFrameStack frameStack)
        {
            // Uses the holder's frame once Init has stored it, otherwise the reference or raw
            // frame.
            return _holder is not null ? frameStack.GetFrame(_holder.Id) : frameStack.ReferenceOrRawFrame;
        }

        // Pixel calculation (calls Python for each line)
        public override void PixelCountWithSampleInLine(RtFrameStack frameStack, SampleInLine line)
        {
            RtFrame frame = GetRealtimeFrame(frameStack);

            int rowCount = frame.Rows!.Value;
            int size = rowCount * frame.Columns!.Value;

            // The copy loop below writes all float matrices back to back; Slice throws if together
            // they hold more than rows × columns floats.
            float[] bufferRented = ArrayPool<float>.Shared.Rent(size);
            try
            {
                Span<float> buffer = bufferRented;
                IEnumerable<FloatMatrix> matrices = frame.FloatMatrices;
                int pos = 0;
                foreach (FloatMatrix floatMatrix in matrices)
                {
                    Span<float> span = floatMatrix.Data;
                    span.CopyTo(buffer.Slice(pos, span.Length));

                    pos += span.Length;
                }

                Span<float> frameSpan = bufferRented.AsSpan(0, pos); // actual length

                // The row count is passed in the argument that Perform fills with the band count.
                float[] result = _worker!.ProcessFrame(frameSpan, rowCount);

                // Only the first Columns results are read; a value above 0 sets the flag and any
                // other value clears it, and columns beyond the result's length are left
                // unchanged.
                for (int i = 0; i < frame.Columns!.Value; i++)
                {
                    if (i < result.Length)
                    {
                        line[i] = result[i] > 0;
                    }
                }
            }
            finally
            {
                ArrayPool<float>.Shared.Return(bufferRented);
            }
        }

        public override void CleanUp()
        {
            // The field is cleared after disposal so a second CleanUp does nothing more to the
            // worker.
            _worker?.Dispose();
            _worker = null;
            base.CleanUp();
        }
        
        public FileParameter GetSelectedFile() => _selectedFile;

        public class Info : AbstractSegmentationInfo
        {
            public override AbstractBreezeFunction CreateFunction()
            {
                return new PythonScriptSegmentation(this);
            }

            /// <summary>
            /// The reported name differs from the class name.
            /// </summary>
            public override string Name => "PythonSegmentation";
        }
    }
}
