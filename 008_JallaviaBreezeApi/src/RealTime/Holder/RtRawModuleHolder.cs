/*
 * Owns the raw camera frames and runs the first, in-place corrections on each block of raw values
 * before any child holder sees them. Apply works in a set order on the block of RawValuesFrame:
 * saturation check, bad-pixel correction, the optional pre-process module, every child holder,
 * then the optional average module. PoolNewFrame must give the frame stack a RawValuesFrame before
 * Apply or PrimeWithRawData run. A block index map, rebuilt by Optimize, lets PrimeWithRawData
 * copy a raw block into the camera frame.
 */
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Module;
using Jallavia.Breeze.Api.RealTime.Worker;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.References;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Api.Util.Variable;
using BandCount = Jallavia.Breeze.Api.Util.Type.BandCount;
using BandNames = Jallavia.Breeze.Api.Util.Type.BandNames;
using LineWidth = Jallavia.Breeze.Api.Util.Type.LineWidth;
using MaxSignal = Jallavia.Breeze.Api.Util.Type.MaxSignal;

namespace Jallavia.Breeze.Api.RealTime.Holder
{
    /// <Summary>
    ///     Where models are fast and easily predicted online, the <see cref="RtRawModuleHolder" /> takes full responsibility
    ///     of handling <see cref="RtFrame" />(s).
    /// </Summary>
    public class RtRawModuleHolder : RtModuleHolder, AverageRtModule.IAverageRtModuleHolder
    {
        /// <summary>
        /// Optional; when null, Apply skips all saturation handling.
        /// </summary>
        private readonly SaturationRtModule _saturatedRtModule;
        /// <summary>
        /// Copied from the workflow info at construction; it decides whether Apply only checks
        /// saturation or also applies the saturation module.
        /// </summary>
        private readonly bool _useReferences;
        private readonly BadPixelRtModule _badPixelsRtModule;
        /// <summary>
        /// Holds one index array per block, used by PrimeWithRawData to place a raw block into the
        /// camera frame.
        /// </summary>
        private int[][] _blockIndexMap;
        /// <summary>
        /// Set after construction through SetPreProcessModule; null means no pre-processing step.
        /// </summary>
        private IRtModule _preProcessModule;
        /// <summary>
        /// Set through SetAverageRtModule; null means no averaging, and CleanUp then has nothing
        /// extra to release.
        /// </summary>
        private AverageRtModule _averageRtModule;

        public RtRawModuleHolder(BandCount bandCount, LineWidth lineWidth, BandNames bandNames, MaxSignal maxSignal, int chunks,
                                 int blocks, WorkflowInfo workflowInfo, RtWorkflow workflow, SaturationRtModule saturatedRtModule)
            : base("Raw")
        {
            _saturatedRtModule = saturatedRtModule;
            _useReferences = workflowInfo.UseReferences;

            // When raw frames are not kept in the pool, a fixed pool sized by chunks is used;
            // otherwise an RtFramePool is used, which takes no chunk count.
            framePool = !workflowInfo.KeepRawFramesInPool(workflow)
                            ? new RtFramePoolFixed(bandCount, lineWidth, bandNames, chunks, blocks)
                            : new RtFramePool(bandCount, lineWidth, bandNames, blocks);

            // Passing null builds the map before any band selection has been made; Optimize later
            // rebuilds it with the optimized indices.
            UpdateBlockIndexMap(null);

            _badPixelsRtModule = new BadPixelRtModule(lineWidth, blocks);

            // Registers one realtime variable under this holder's name, with its range taken from
            // the workflow histogram for the sensor's maximum signal.
            RealtimeVariables.Add(new RtBasicVariable(this, Name, GetRange(workflow, maxSignal.Value)));
        }

        public void SetMeasurement(Measurement measurement)
        {
            // Hands the measurement's bad pixels to the bad-pixel module, which uses them on every
            // later Apply.
            _badPixelsRtModule.SetBadPixels(measurement.GetBadPixels());
        }

        private static float[] GetRange(RtWorkflow workflow, float maxSignal)
        {
            return workflow.Histogram.GetRange(maxSignal);
        }

        /// <summary>
        /// Returns false, without copying anything, when this block of the raw frame holds no data.
        /// Otherwise it copies the block into the camera frame through the block index map and
        /// returns true.
        /// </summary>
        public bool PrimeWithRawData(RtFrameStack frameStack, int block)
        {
            var matrix = frameStack.RawValuesFrame.GetFloatMatrix(block);
            if(matrix.Data.Length != 0)
            {
                frameStack.CameraFrame.CopyFrameBlock(matrix, _blockIndexMap[block]);
                return true;
            }

            return false;
        }

        /// <summary>
        /// The order of steps matters: each step changes the raw block in place, so each later step
        /// and each child holder sees the values already corrected.
        /// </summary>
        public sealed override FloatMatrix Apply(RtFrameStack frameStack, RtFrame parentFrame, BlockInfo blockInfo)
        {
            var rawFrameBlock = frameStack.RawValuesFrame.GetFloatMatrix(blockInfo.Block);
            if(_saturatedRtModule != null)
            {
                _saturatedRtModule.CheckSaturated(rawFrameBlock, blockInfo);
                // With references in use, saturation is only checked here and not applied to the
                // raw values.
                if(!_useReferences)
                {
                    _saturatedRtModule.Apply(rawFrameBlock, blockInfo);
                }
            }

            _badPixelsRtModule.Apply(rawFrameBlock, blockInfo.Block);

            _preProcessModule?.Apply(rawFrameBlock, blockInfo.Block);

            // Children get RawValuesFrame as their parent frame, so they read the block after
            // saturation, bad-pixel and pre-process corrections.
            for(var h = 0; h < Holders.Count; h++)
            {
                Holders[h].Apply(frameStack, frameStack.RawValuesFrame, blockInfo);
            }

            // Averaging runs after the children, so children work on values that have not been
            // averaged.
            _averageRtModule?.Apply(rawFrameBlock, blockInfo.Block);

            // The corrected data stays in RawValuesFrame, which is what GetResultFrame returns; no
            // matrix is handed back.
            return null;
        }

        public sealed override RtFrame GetResultFrame(RtFrameStack frameStack)
        {
            return frameStack.RawValuesFrame;
        }

        public sealed override void PoolNewFrame(RtFrameStack frameStack, int chunk, int blocks)
        {
            frameStack.RawValuesFrame = framePool.Frame(chunk);
        }

        /// <summary>
        /// Borrows frame 0 from the pool only to build the map from its block layout, then puts it
        /// back.
        /// </summary>
        private void UpdateBlockIndexMap(int[] incIdxArray)
        {
            var frame = framePool.Frame(0);
            _blockIndexMap = frame.CreateBlockIndexMap(incIdxArray);
            frame.ReleaseIntoPool();
        }

        /// <summary>
        /// The pool is optimized first, so the frame borrowed to rebuild the map already has the
        /// optimized layout.
        /// </summary>
        public override void Optimize(int[] optimizedIncIdxArray)
        {
            framePool.Optimize(optimizedIncIdxArray);
            UpdateBlockIndexMap(optimizedIncIdxArray);
        }

        public void SetPreProcessModule(IRtModule preProcessModule)
        {
            _preProcessModule = preProcessModule;
        }

        public void SetAverageRtModule(AverageRtModule averageRtModule)
        {
            _averageRtModule = averageRtModule;
        }

        /// <summary>
        /// Apart from the base clean-up, only the average module is cleaned here.
        /// </summary>
        public override void CleanUp()
        {
            base.CleanUp();
            _averageRtModule?.CleanUp();
        }
    }
}
