/*
 * Loads an ONNX model stored as Base64 in the Base module setup and runs it with one shared
 * inference session and one OnnxRtModule per worker thread, writing predictions into result
 * blocks. A model without the version metadata key checked here is first trimmed through a
 * temporary file. Callers use NewLine once per chunk, Apply once per block and CleanUp once at the
 * end. CleanUp cancels runs and disposes the session, run options and session options collected in
 * _disposables.
 */
using Newtonsoft.Json.Bson;
using Onnx;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Module;
using Jallavia.Breeze.Api.RealTime.Worker;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Api.Util.Variable;
using Google.Protobuf;
using MathNet.Numerics.LinearAlgebra;
using Microsoft.ML.OnnxRuntime;
using NLog;

namespace Jallavia.Breeze.Api.RealTime.Holder.Method
{
    public class RtOnnxOperation
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly SegmentationList _segmentations;
        private readonly List<IRtModule> _preProcessingModules;
        private readonly InferenceSession _session;
        private readonly RunOptions _runOptions;
        private readonly List<OnnxRtModule> _mlRtModule = new();
        private readonly DisposableList<IDisposable> _disposables;
        private readonly RtModelParameters.RtModuleSetup _setup;
        private readonly bool _storeConfidence;

        public RtOnnxOperation(SegmentationList segmentations, RtModelParameters modelParameter, List<IRtModule> preProcessingModules, int maxBlockColumns, int rows, int threadCount, bool useHardwareAcceleration, OnnxRtModule.ModelType modelType, OnnxUtils.FineTuningParameters fineTuningParameters = null, bool storeConfidence = false)
        {
            _disposables = new DisposableList<IDisposable>();
            _setup = modelParameter.Model.GetModule("Base");
            _storeConfidence = storeConfidence;
            var bytes = Convert.FromBase64String( _setup.GetString("Model"));
            var proto = ModelProto.Parser.ParseFrom(bytes);
            // A model counts as legacy when no metadata entry has the key checked here.
            bool isLegacy = proto.MetadataProps.All(m => m.Key != "BreezeVersion");

            if (isLegacy)
            {
                Logger.Trace("Reshaping legacy model file, reexport workflow to fix");
                // TrimModel works on a file path, so the bytes round-trip through a temporary file
                // that is removed when the using block disposes it.
                using (var tempFile = FileHelper.CreateDisposableFile("jallavia_model_import_reshape",".onnx"))
                {
                    File.WriteAllBytes(tempFile.Path,bytes);
                    OnnxUtils.TrimModel("RESHAPE",tempFile.Path);
                    bytes = File.ReadAllBytes(tempFile.Path);
                }
            }
            
            SessionOptions sessionOptions = OnnxUtils.GetPreFilledSessionOptions(useHardwareAcceleration,fineTuningParameters:fineTuningParameters);
            // Session options, run options and the session are all added to _disposables, so one
            // Dispose call releases them together.
            _disposables.Add(sessionOptions);
            _disposables.Add(_runOptions = new RunOptions());
            _disposables.Add(_session = new InferenceSession(bytes, sessionOptions));
            _segmentations = segmentations;
            _preProcessingModules = preProcessingModules;
            // The BlockInfo thread index selects the module, so threadCount must exceed every
            // thread index used. All modules share the session and run options and start at the
            // setup's confidence level.
            for (int i = 0; i < threadCount; i++)
            {
                _mlRtModule.Add(new OnnxRtModule(modelType,maxBlockColumns,rows,_session,_runOptions,storeConfidence){ConfidenceLevel = ConfidenceLevel});
            }
        }

        public float ConfidenceLevel {
            get
            {
                // confidenceLevel can be modified while in active
                return _setup.GetScalarFloat("ConfidenceLevel");
            }
            set
            {
                // Updates every per-thread module and stores the value in the setup, which the
                // getter reads back.
                _mlRtModule.ForEach(m => m.ConfidenceLevel = value);
                _setup?.SetScalar("ConfidenceLevel",value);
            }
        }

        public bool StoreConfidence => _storeConfidence;

        public void NewLine(RtFrameStack frameStack, int chunk)
        {
            _segmentations.SetFrame(frameStack, chunk);
        }

        public void Apply(RtFrame preProcessingFrame, RtModelFrame resultFrame, BlockInfo blockInfo)
        {
            var chunk = blockInfo.Chunk;
            var thread = blockInfo.Thread;
            var block = blockInfo.Block;

            var (insideSample, _, _) = _segmentations.IsWithinSample(preProcessingFrame, chunk, thread, block);
            
            // A block outside every sample gets an all-zero result and skips both preprocessing
            // and inference.
            if (insideSample <= 0)
            {
                resultFrame.GetFloatMatrix(block).Fill(0);
                return;
            }

            FloatMatrix localBlockData = preProcessingFrame.GetFloatMatrix(block);

            // Preprocessing modifies the block in place, so the model sees the pretreated data.
            for (int i = 0; i < _preProcessingModules.Count; i++)
            {
                _preProcessingModules[i].Apply(localBlockData, block);
            }
            
            OnnxRtModule onnxRtModule = _mlRtModule[thread];

            float[] data = localBlockData.Data;
            
            FloatMatrix resultMatrix = resultFrame.GetFloatMatrix(block);

           
            // The thread's module reads the pretreated block data and writes its output into the
            // block's result matrix.
            onnxRtModule.Apply(in data, in resultMatrix);
        }

        public void CleanUp()
        {
            // Terminate is set first so that runs in progress on the shared run options are asked
            // to stop before the modules and the session are disposed.
            _runOptions.Terminate = true;
            _mlRtModule.ForEach(m=>m.CleanUp());
            _disposables.Dispose();
        }
    }
}
