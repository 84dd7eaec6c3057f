/*
 * Converts each block of a parent frame into radiance or reflectance for the real-time pipeline,
 * then post-processes it. The constructor picks a frame pool and prepares value-correction pixels.
 * It also builds the conversion module supplied by the subclass, optional stray-light, temperature
 * and continuous-calibration parts, and a display range. For each frame, PoolNewFrame takes a
 * fresh reflectance frame and refreshes the temperature factor. Apply then runs conversion,
 * saturation, value correction, child holders and averaging, in that order, on the same block
 * matrix. SetLatestReferences passes on the band index array last stored by Optimize, which is
 * null if Optimize has not run.
 */
using NLog;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Holder;
using Jallavia.Breeze.Api.RealTime.Module;
using Jallavia.Breeze.Api.RealTime.Worker;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.References;
using Jallavia.Breeze.Api.Util.Type;
using static Jallavia.Breeze.Api.Util.Type.IntegrationTime;
using Jallavia.Breeze.Api.Util.Variable;
using System;

namespace Jallavia.Breeze.Api.RealTime.Holder
{
    public abstract class AbstractRadRefModuleHolder : RtModuleHolder, AverageRtModule.IAverageRtModuleHolder, RtModuleHolder.IReferencesHolder
    {
        /// <summary>
        /// Keeps one slope and intercept row per band. From each pixel line's camera temperature it
        /// writes a per-band ratio into the attached reference frame's TempAdjustmentMatrix.
        /// RefFrame is set from outside, and Check compares it by identity with the frame it last
        /// filled.
        /// </summary>
        public class TemperatureAdjustment
        {
            public RefFrame? RefFrame;
            /// <summary>
            /// Column 0 holds the slope m and column 1 the intercept b of each band; Optimize
            /// replaces the matrix with a row subset so its row count follows the optimized band
            /// count.
            /// </summary>
            private MathNet.Numerics.LinearAlgebra.Matrix<float> _matrix;
            private readonly float _maxDiff;
            private readonly LineWidth _frameColumns;
            private readonly int _blocks;
            /// <summary>
            /// The camera temperature and reference frame used for the last computed factor;
            /// together they decide whether Check recomputes.
            /// </summary>
            private float _temperature;
            private RefFrame? _appliedRefFrame;

            public TemperatureAdjustment(float[,] adjustment, float maxDiff, LineWidth frameColumns, int blocks)
            {
                _matrix = MathNet.Numerics.LinearAlgebra.Matrix<float>.Build.DenseOfArray(adjustment);
                _maxDiff = maxDiff;
                _frameColumns = frameColumns;
                _blocks = blocks;
            }

            /// <summary>
            /// Must receive the same index array as the frame pool, so that matrix row i lines up
            /// with band i of the optimized frames.
            /// </summary>
            public void Optimize(int[] optimizedIncIdxArray)
            {
                _matrix = GetRows(_matrix, optimizedIncIdxArray);
            }

            /// <summary>
            /// Copies the listed rows, in the listed order, into a new dense matrix; e.g. rows [2,
            /// 0] give result row 0 = source row 2 and row 1 = source row 0. Repeated indices
            /// repeat rows.
            /// </summary>
            private static MathNet.Numerics.LinearAlgebra.Matrix<float> GetRows(MathNet.Numerics.LinearAlgebra.Matrix<float> source, int[] rows)
            {
                MathNet.Numerics.LinearAlgebra.Matrix<float> result = MathNet.Numerics.LinearAlgebra.Matrix<float>.Build.Dense(rows.Length, source.ColumnCount);
                for (int i = 0; i < rows.Length; i++)
                {
                    for (int j = 0; j < source.ColumnCount; j++)
                    {
                        result[i, j] = source[rows[i], j];
                    }
                }
                return result;
            }

            public void Check(Jallavia.Hardware.Device.Devices.Cameras.PixelLineWithTimestamp pixelLine)
            {
                // Nothing happens until a reference frame with a positive white temperature is
                // attached.
                if (RefFrame is not { WhiteTemperature: > 0 })
                    return;

                var cameraTemperature = pixelLine.Temperature;
                // The factor is recomputed when a new reference frame is attached, or after the
                // temperature moves by more than _maxDiff from the last applied value. Because
                // _temperature starts at 0, the first check usually fires. A NaN difference never
                // fires on its own.
                if (ReferenceEquals(RefFrame, _appliedRefFrame) && !(System.MathF.Abs(cameraTemperature - _temperature) > _maxDiff))
                    return;

                Logger.Info($"Updating temperature adjustment: white ref = {RefFrame.WhiteTemperature}, camera = {cameraTemperature}");
                // The factor frame is created once per reference frame, sized by the current band
                // count, and later updates overwrite it in place.
                if (RefFrame.TempAdjustmentMatrix == null)
                {
                    var bands = new BandCount(_matrix.RowCount);
                    var layout = new BlockLayout(_frameColumns, _blocks);
                    RefFrame.TempAdjustmentMatrix = new RtFrame(layout, bands, _frameColumns,
                        BandNames.FromIndex(bands.Value), null);
                }

                for (int i = 0; i < _matrix.RowCount; i++)
                {
                    float m = _matrix[i, 0];
                    float b = _matrix[i, 1];
                    // Ratio of the band's linear model at the white reference temperature to its
                    // value at the current camera temperature; e.g. m = 0.01, b = 1, white 30,
                    // camera 40 gives 1.3 / 1.4 ≈ 0.929. A zero denominator yields infinity or NaN
                    // in float arithmetic.
                    float r = (m * RefFrame.WhiteTemperature + b) / (m * cameraTemperature + b);

                    // The same factor is written to every pixel column of the band.
                    for (int j = 0; j < _frameColumns.Value; j++)
                    {
                        RefFrame.TempAdjustmentMatrix[(WavelengthIndex)i, (PixelIndex)j] = r;
                    }
                }

                // Stored only after the frame is filled, so the next Check measures drift from the
                // temperature actually applied.
                _temperature = cameraTemperature;
                _appliedRefFrame = RefFrame;
            }
        }


        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly SaturationRtModule? _saturatedRtModule;
        private ValueCorrectionPixels? _valueCorrectionPixels;
        private readonly int _cameraId;
        private int[]? _optimizedIncIdxArray;
        private AbstractRadRefRtModule? _radRefRtModule;
        private ValueCorrectionRtModule? _valueCorrectionRtModule;
        private ContinuousCalibration? _dynamicCalibration;
        private readonly TemperatureAdjustment? _temperatureAdjustment;
        private AverageRtModule? averageRtModule;

        protected abstract RtWorkflow.ReferenceConvertTo ConvertTo();

        protected abstract AbstractRadRefRtModule CreateRtModule(
            ValueCorrectionPixels valueCorrectionPixels,
            IntegrationTimes integrationTimes,
            bool checkMaxValue,
            int baseLineOffset,
            RtWorkflow.ReferenceConvertTo convertTo);

        public AbstractRadRefModuleHolder(BandCount frameRows, LineWidth frameColumns,
            BandNames bandNames, MaxSignal maxSignal, WorkflowInfo workflowInfo,
            ReferenceHandler referenceHandler, int chunks, int blocks, bool keepFramesInPool,
            RtWorkflow workflow, IntegrationTimes integrationTimes, SaturationRtModule? saturatedRtModule,
            bool checkMaxValue, string name) : base(name)
        {
            // Without keeping frames, a fixed pool sized by chunks is used; otherwise RtFramePool
            // is used, which takes blocks and a count instead of chunks.
            if (!keepFramesInPool)
            {
                framePool = new RtFramePoolFixed(frameRows, frameColumns, bandNames, chunks, blocks);
            }
            else
            {
                framePool = new RtFramePool(frameRows, frameColumns, bandNames, blocks, 300);
            }
            _saturatedRtModule = saturatedRtModule;

            // Frame 0 is borrowed only to give ValueCorrectionPixels its shape and is returned at
            // once. Value correction is on only when the workflow asks for it, there are more than
            // three bands and the maximum signal exceeds 1000.
            var frame = framePool.Frame(0);
            _valueCorrectionPixels = new ValueCorrectionPixels(frame, workflow.ApplyValueCorrection && frameRows.Value > 3 && maxSignal.Value > 1000f);
            frame.ReleaseIntoPool();

            // Falls back to camera 0 when no camera is set; this id later selects the per-camera
            // references.
            _cameraId = workflowInfo.Camera?.CameraId ?? 0;

            // The baseline offset applies only to reflectance output; any other conversion uses 0,
            // which also sends GetRange to the histogram.
            int baseLineOffset = workflowInfo.ConvertTo == RtWorkflow.ReferenceConvertTo.Reflectance
                ? workflowInfo.BaseLineOffset
                : 0;

            _radRefRtModule = CreateRtModule(_valueCorrectionPixels, integrationTimes, checkMaxValue, baseLineOffset, workflow.ConvertTo);

            // The stray-light matrix is built for the first integration time only and is then
            // attached to the conversion module.
            if (workflow.StrayLightManager != null)
            {
                workflow.StrayLightManager.UpdateStrayLightMatrix(integrationTimes[0], frameColumns, frameRows, maxSignal, blocks);
                _radRefRtModule.StrayLightFrame = workflow.StrayLightManager;
            }

            var temperatureAdjustment = workflowInfo.TemperatureAdjustment;
            // Temperature adjustment exists only when a matrix is given and the threshold is
            // positive; a threshold of 0 disables it.
            if (temperatureAdjustment != null && workflowInfo.TemperatureDiff > 0)
            {
                _temperatureAdjustment = new TemperatureAdjustment(temperatureAdjustment, workflowInfo.TemperatureDiff, frameColumns, blocks);
            }

            _valueCorrectionRtModule = new ValueCorrectionRtModule(_valueCorrectionPixels, maxSignal);

            RealtimeVariables.Add(new RtBasicVariable(this, Name, GetRange(workflow, baseLineOffset, workflowInfo.ReferenceType, ConvertTo(), maxSignal), true));

            // The cast requires CreateRtModule to have returned a ReflectanceRtModule; any other
            // type throws InvalidCastException here.
            if (workflowInfo.DynCalEnable)
            {
                _dynamicCalibration = new ContinuousCalibration((ReflectanceRtModule)(object)_radRefRtModule, workflowInfo, frameRows, frameColumns, bandNames, maxSignal, blocks, chunks, referenceHandler);
            }
        }

        /// <summary>
        /// Checks in order: a positive baseline offset gives [0, offset]; radiance output or a
        /// white-type reference gives the histogram range for a scale of 1; anything else uses the
        /// maximum signal. E.g. an offset of 500 returns [0, 500] whatever the conversion.
        /// </summary>
        private static float[] GetRange(RtWorkflow workflow, int baseLineOffset, RtFramePredictor.ReferenceTypeEnum referenceType, RtWorkflow.ReferenceConvertTo referenceConvertTo, MaxSignal maxSignal)
        {
            if (baseLineOffset > 0) return [0, baseLineOffset];
            if (referenceConvertTo.Equals(RtWorkflow.ReferenceConvertTo.Radiance)) return workflow.Histogram.GetRange(1);
            if (RtReference.UsingWhite(referenceType)) return workflow.Histogram.GetRange(1);
            return workflow.Histogram.GetRange(maxSignal.Value);
        }

        public ContinuousCalibration? ContinuousCalibration => _dynamicCalibration;

        public void SetLatestReferences(RtReference references, int blocks, bool calculatePixelMask)
        {
            // After CleanUp the module is null and new references are ignored.
            if (_radRefRtModule == null) return;

            references.RefFrame = _radRefRtModule.SetLatestReferences(references, blocks, _optimizedIncIdxArray!, _cameraId, references.MeasurementIntegrationTime);

            // Handing over the new reference frame makes the next Check see a different frame, so
            // it recomputes the factor regardless of temperature.
            if (_temperatureAdjustment != null)
                _temperatureAdjustment.RefFrame = references.RefFrame;

            // The dark-based pixel mask is recalculated only when the caller asks for it.
            if (calculatePixelMask)
                _valueCorrectionRtModule!.SetLatestReferences(references, blocks, _cameraId);
        }

        public override FloatMatrix? Apply(RtFrameStack frameStack, RtFrame parentFrame, BlockInfo blockInfo)
        {
            // The parent block is copied into this holder's own reflectance frame, and all later
            // steps edit that copy; this method never writes to the parent frame.
            RtFrame frame = frameStack.ReflectanceFrame;
            int block = blockInfo.Block;
            FloatMatrix xMatrix = frame.GetFloatMatrix(block);
            xMatrix.CopyFrom(parentFrame.GetFloatMatrix(block));

            _dynamicCalibration?.Copy(frame, block, blockInfo.Chunk);

            _radRefRtModule!.Apply(xMatrix, block);

            _saturatedRtModule?.Apply(xMatrix, blockInfo);
            _valueCorrectionRtModule!.Apply(xMatrix, block);
            // Child holders see the block after value correction but before averaging, and they
            // receive this holder's frame as their parent.
            for (int i = 0; i < Holders.Count; i++)
            {
                Holders[i].Apply(frameStack, frame, blockInfo);
            }
            averageRtModule?.Apply(xMatrix, block);

            // The result is read through GetResultFrame, not from this return value.
            return null;
        }

        public override RtFrame? GetResultFrame(RtFrameStack frameStack) => frameStack.ReflectanceFrame;

        /// <summary>
        /// Runs once per frame before its blocks are applied, so the frame number and temperature
        /// factor are current when Apply converts them.
        /// </summary>
        public override void PoolNewFrame(RtFrameStack frameStack, int chunk, int blocks)
        {
            frameStack.ReflectanceFrame = framePool.Frame(chunk);
            _radRefRtModule!.SetFrameNumber(frameStack.FrameNumber);
            _dynamicCalibration?.CheckLine(true);
            _temperatureAdjustment?.Check(frameStack.PixelLine);
        }

        public override void Optimize(int[] optimizedIncIdxArray)
        {
            // The same index array narrows the pool, the value-correction pixels and the
            // temperature rows, which keeps their band counts equal.
            _optimizedIncIdxArray = optimizedIncIdxArray;
            framePool.Optimize(optimizedIncIdxArray);

            var frame = framePool.Frame(0);
            _valueCorrectionPixels!.Initiate(frame, optimizedIncIdxArray);
            frame.ReleaseIntoPool();

            _temperatureAdjustment?.Optimize(optimizedIncIdxArray);
        }

        public void SetAverageRtModule(AverageRtModule averageRtModule)
        {
            this.averageRtModule = averageRtModule;
        }

        /// <summary>
        /// The conversion module is cleaned up and continuous calibration is stopped before each is
        /// dropped; the value-correction objects are only released.
        /// </summary>
        public override void CleanUp()
        {
            base.CleanUp();
            if (_radRefRtModule != null)
            {
                _radRefRtModule.CleanUp();
                _radRefRtModule = null;
            }
            _valueCorrectionRtModule = null;
            _valueCorrectionPixels = null;
            if (_dynamicCalibration != null)
            {
                _dynamicCalibration.Stop();
                _dynamicCalibration = null;
            }
        }
    }
}
