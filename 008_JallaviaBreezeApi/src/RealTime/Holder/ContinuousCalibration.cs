/*
 * Collects a rolling set of captured lines per block. Once the set is full, it computes each
 * pixel's per-band mean and sample standard deviation across those lines. Pixels whose relative
 * deviation stays under the configured threshold in every band have their lines copied into a
 * dynamic white reference. After a configured number of such stable sets, the pixel's reciprocal
 * reference in the reflectance module's RefFrame is recomputed. Callers feed lines through Copy
 * and advance with CheckLine, and Stop later writes the updated columns back into the stored white
 * reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics.LinearAlgebra;
using NLog;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Module;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.References;
using Jallavia.Breeze.Api.Util.Type;
using static Jallavia.Breeze.Api.Util.Measure.SpectralReference;
using Jallavia.Hardware.Device.Devices.Cameras;

namespace Jallavia.Breeze.Api.RealTime.Holder
{
    public class ContinuousCalibration
    {
        private static readonly global::NLog.Logger Logger = LogManager.GetCurrentClassLogger();
        
        /// <summary>
        /// Overwritten by every constructor call, so it refers to the most recently constructed
        /// calibration.
        /// </summary>
        public static ContinuousCalibration Instance;

        private readonly ReflectanceRtModule _reflectanceRtModule;
        private readonly int _chunksOffset;
        private readonly ReferenceHandler _referenceHandler;
        private readonly ICamera _camera;
        private readonly BlockLayout _blockLayout;

        /// <summary>
        /// Ring of captured lines; its length is the line count N used for the mean and deviation.
        /// </summary>
        private readonly RtFrame[] dynamicFrames;
        /// <summary>
        /// Starts at -1 so the first CheckLine call moves it to slot 0; after a full set it is
        /// reset to 0, not -1.
        /// </summary>
        private int dynamicMatrixIndex = -1;

        private readonly float _threshold;
        private readonly int _nbBlockSaved;

        /// <summary>
        /// diffFrame is scratch space for one squared difference. blockIndexFrame and
        /// _updateCounter have a single band and hold, per column, how many stable sets are stored
        /// in the current group and how many groups have completed.
        /// </summary>
        private readonly RtFrame diffFrame;
        private readonly RtFrame stdFrame;
        private readonly RtFrame averageFrame;
        private readonly RtFrame storedAverageFrame;
        private readonly RtFrame blockIndexFrame;
        private readonly WhiteDynCalReference dynCalReference;
        private readonly RtFrame _updateCounter;

        public ContinuousCalibration(ReflectanceRtModule reflectanceRtModule,
            WorkflowInfo workflowInfo,
            BandCount frameRows,
            LineWidth frameColumns,
            BandNames bandNames,
            MaxSignal maxSignal,
            int blocks, int chunks,
            ReferenceHandler referenceHandler)
        {
            _reflectanceRtModule = reflectanceRtModule;
            // Used by Copy so that chunks 0 to chunks-1 map onto the slots ending at
            // dynamicMatrixIndex.
            _chunksOffset = chunks - 1;
            _referenceHandler = referenceHandler;
            _camera = workflowInfo.Camera;

            _blockLayout = new BlockLayout(frameColumns, blocks);
            // Rounded down to a multiple of chunks, e.g. 10 lines with 4 chunks gives 8 frames.
            dynamicFrames = new RtFrame[workflowInfo.DynCalLines - (workflowInfo.DynCalLines % chunks)];
            _threshold = workflowInfo.DynCalThreshold;
            _nbBlockSaved = workflowInfo.DynCalNbBlockSaved;
            for (int i = 0; i < dynamicFrames.Length; i++)
            {
                dynamicFrames[i] = new RtFrame(_blockLayout, frameRows, frameColumns, bandNames);
            }

            diffFrame = new RtFrame(_blockLayout, frameRows, frameColumns, bandNames);
            stdFrame = new RtFrame(_blockLayout, frameRows, frameColumns, bandNames);
            averageFrame = new RtFrame(_blockLayout, frameRows, frameColumns, bandNames);
            storedAverageFrame = new RtFrame(_blockLayout, frameRows, frameColumns, bandNames);
            blockIndexFrame = new RtFrame(_blockLayout, new BandCount(1), frameColumns, BandNames.FromIndex(1));
            _updateCounter = new RtFrame(_blockLayout, new BandCount(1), frameColumns, BandNames.FromIndex(1));

            List<RawFrame> frames = new List<RawFrame>();
            // One raw frame per line per stored set, e.g. 8 lines and 3 saved sets give 24 frames,
            // addressed as set*8 + line in UpdateWhiteReferenceWithinThreshold.
            int il = dynamicFrames.Length * _nbBlockSaved;
            for (int i = 0; i < il; i++)
            {
                frames.Add(new ShortFrame(frameRows, frameColumns, bandNames));
            }
            dynCalReference = new WhiteDynCalReference(frames, maxSignal, _referenceHandler.MeasurementSettings);

            Logger.Info($"Enabled, lines={workflowInfo.DynCalLines}, threshold={_threshold}, blocks={_nbBlockSaved}");
            Instance = this;
        }

        public WhiteDynCalReference DynCalReference => dynCalReference;

        /// <summary>
        /// Stores one block of the current chunk in the ring and adds it to the running sum in
        /// averageFrame, which CalcAverageAndStd later divides. The slot is dynamicMatrixIndex -
        /// (chunks-1) + chunk: with 4 chunks and index 7, chunk 0 lands in slot 4 and chunk 3 in
        /// slot 7, so the index must be at least chunks-1.
        /// </summary>
        public void Copy(RtFrame currentFrame, int block, int chunk)
        {
            FloatMatrix matrix = dynamicFrames[dynamicMatrixIndex - _chunksOffset + chunk].GetFloatMatrix(block);
            matrix.CopyFrom(currentFrame.GetFloatMatrix(block));

            Matrix<float> averageMatrix = averageFrame.GetFloatMatrix(block).Matrix;
            averageMatrix.Add(matrix.Matrix, averageMatrix);
        }

        /// <summary>
        /// Advances the ring index. When it reaches the ring length, the full set is evaluated,
        /// sums are zeroed unless clearMatrix is false, and true is returned. Without clearing, the
        /// next set's sums start from the previous results.
        /// </summary>
        public bool CheckLine(bool clearMatrix = true)
        {
            if (++dynamicMatrixIndex >= dynamicFrames.Length)
            {
                CalcAverageAndStd();
                UpdateWhiteReferenceWithinThreshold();
                if (clearMatrix)
                {
                    ClearMatrix();
                }
                dynamicMatrixIndex = 0;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Writes the dynamic reference built so far and returns the file name the handler reports.
        /// </summary>
        public string SaveReference()
        {
            string fileName = _referenceHandler.WriteReference(_camera, dynCalReference);
            Logger.Info("Saved dynamic calibration: " + fileName + "");
            return fileName;
        }

        /// <summary>
        /// Copies each column that completed at least one stored group from the ring into every
        /// frame of the current white reference, then installs and writes it. Reference frame k
        /// takes ring line k, and frames beyond the ring length reuse the last line.
        /// </summary>
        public void Stop()
        {
            WhiteReference whiteReference = _referenceHandler.GetWhiteReference();
            List<RawFrame> frames = whiteReference.Frames;
            for (int i = 0; i < _updateCounter.Columns.Value; i++)
            {
                if (_updateCounter[0, i] > 0)
                {
                    for (int k = 0; k < frames.Count; k++)
                    {
                        RawFrame frame = frames[k];
                        RtFrame rtFrame = dynamicFrames[Math.Min(k, dynamicFrames.Length - 1)];
                        for (int j = 0; j < frame.Rows.Value; j++)
                        {
                            frame[j, i] = rtFrame[j, i];
                        }
                    }
                }
            }
            _referenceHandler.SetWhiteReference(whiteReference, _camera.CameraId);
            string fileName = _referenceHandler.WriteReference(_camera, whiteReference);
            Logger.Info("Saved white reference from dynamic calibration: " + fileName + "");
        }

        /// <summary>
        /// Turns the summed averageFrame into the mean over N = dynamicMatrixIndex lines, then
        /// builds the sample deviation sqrt(sum((mean - x)^2) / (N - 1)) per band and pixel.
        /// stdMatrix is accumulated into, so it must have been zeroed by ClearMatrix before the set
        /// began.
        /// </summary>
        private void CalcAverageAndStd()
        {
            for (int blockIndex = 0; blockIndex < averageFrame.GetBlockLayout().GetBlockCount(); blockIndex++)
            {
                Matrix<float> avgMatrix = averageFrame.GetFloatMatrix(blockIndex).Matrix;
                avgMatrix.Divide(dynamicMatrixIndex, avgMatrix);
                Matrix<float> diffMatrix = diffFrame.GetFloatMatrix(blockIndex).Matrix;
                Matrix<float> stdMatrix = stdFrame.GetFloatMatrix(blockIndex).Matrix;
                for (int i = 0; i < dynamicMatrixIndex; i++)
                {
                    Matrix<float> matrix = dynamicFrames[i].GetFloatMatrix(blockIndex).Matrix;
                    avgMatrix.Subtract(matrix, diffMatrix);
                    diffMatrix.PointwisePower(2, diffMatrix);
                    stdMatrix.Add(diffMatrix, stdMatrix);
                }
                // Example: values 10, 12, 14 give mean 12 and squared differences 4, 0, 4; the sum
                // 8 divided by 2 is 4, so the deviation is 2.
                stdMatrix.Divide(dynamicMatrixIndex - 1, stdMatrix);
                stdMatrix.PointwiseSqrt(stdMatrix);
            }
        }

        public RefFrame RefFrame => _reflectanceRtModule.RefFrame;

        /// <summary>
        /// For each column passing the threshold, copies the set's N lines into that column's next
        /// slot group of the dynamic reference and adds the mean to storedAverageFrame. When a
        /// column has collected _nbBlockSaved sets, its mean over them minus the minimum reference
        /// becomes the new reciprocal in RefFrame.OneDivAbsRefFrame. That reciprocal is written in
        /// place, so the reflectance module uses it; non-positive differences store -1.
        /// </summary>
        private void UpdateWhiteReferenceWithinThreshold()
        {
            RefFrame refFrame = RefFrame;
            List<RawFrame> frames = dynCalReference.Frames;
            for (int blockIndex = 0; blockIndex < stdFrame.GetBlockLayout().GetBlockCount(); blockIndex++)
            {
                PixelIndex columnOffset = averageFrame.GetBlockLayout().GetColumnOffsetFor(blockIndex);
                Matrix<float> avgMatrix = averageFrame.GetFloatMatrix(blockIndex).Matrix;
                Matrix<float> stdMatrix = stdFrame.GetFloatMatrix(blockIndex).Matrix;
                Matrix<float> storedAvgMatrix = storedAverageFrame.GetFloatMatrix(blockIndex).Matrix;
                Matrix<float> minMatrix = refFrame.MinRefFrame.GetFloatMatrix(blockIndex).Matrix;
                Matrix<float> recMatrix = refFrame.OneDivAbsRefFrame.GetFloatMatrix(blockIndex).Matrix;
                Matrix<float> blockIndexMatrix = blockIndexFrame.GetFloatMatrix(blockIndex).Matrix;
                Matrix<float> updateCounter = _updateCounter.GetFloatMatrix(blockIndex).Matrix;
                for (int p = 0; p < stdMatrix.ColumnCount; p++)
                {
                    if (PixelWidthTreshold(avgMatrix, stdMatrix, p, _threshold))
                    {
                        int blockFrameMatrixIndex = (int)blockIndexMatrix[0, p];
                        // Block matrices are indexed within the block, while dynamic reference
                        // frames span the full line width, so the block's column offset is added.
                        int absoluteIndex = columnOffset.Index + p;
                        // Slot group for this column, e.g. with 8 lines the second stored set
                        // (counter 1) writes frames 8 to 15.
                        int absoluteFrameMatrixIndex = blockFrameMatrixIndex * dynamicMatrixIndex;
                        for (int i = 0; i < dynamicMatrixIndex; i++)
                        {
                            CopyToFrame(dynamicFrames[i], frames[absoluteFrameMatrixIndex + i], absoluteIndex);
                        }

                        for (int i = 0; i < avgMatrix.RowCount; i++)
                        {
                            storedAvgMatrix[i, p] += avgMatrix[i, p];
                        }
                        // With 3 saved sets, the third stable set triggers the update, and this
                        // column's counters and stored sum restart.
                        if (++blockIndexMatrix[0, p] == _nbBlockSaved)
                        {
                            for (int i = 0; i < storedAvgMatrix.RowCount; i++)
                            {
                                // Example: a stored sum of 2400 over 3 sets gives 800; with a
                                // minimum of 300 the reciprocal is 1/500.
                                float dif = storedAvgMatrix[i, p] / _nbBlockSaved - minMatrix[i, p];
                                recMatrix[i, p] = dif > 0 ? 1 / dif : -1;
                                storedAvgMatrix[i, p] = 0;
                            }
                            blockIndexMatrix[0, p] = 0;
                            updateCounter[0, p]++;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True only when std/mean stays below the threshold in every band of column p. With
        /// threshold 0.02, a mean of 1000 and a deviation of 25 give 0.025, which rejects the
        /// column.
        /// </summary>
        private static bool PixelWidthTreshold(Matrix<float> avgMatrix, Matrix<float> stdMatrix, int p, float threshold)
        {
            for (int i = 0; i < stdMatrix.RowCount; i++)
            {
                if (stdMatrix[i, p] / avgMatrix[i, p] >= threshold)
                {
                    return false;
                }
            }
            return true;
        }

        public RtFrame UpdateCounter => _updateCounter;

        private static void CopyToFrame(RtFrame source, RawFrame dest, int p)
        {
            for (int i = 0; i < source.Rows.Value; i++)
            {
                dest[i, p] = source[i, p];
            }
        }

        /// <summary>
        /// Zeroes only the sums for mean and deviation; storedAverageFrame and the per-column
        /// counters persist across sets.
        /// </summary>
        public void ClearMatrix()
        {
            for (int blockIndex = 0; blockIndex < averageFrame.GetBlockLayout().GetBlockCount(); blockIndex++)
            {
                averageFrame.GetFloatMatrix(blockIndex).Matrix.Clear();
                stdFrame.GetFloatMatrix(blockIndex).Matrix.Clear();
            }
        }

        public RtFrame StdFrame => stdFrame;
    }
}
