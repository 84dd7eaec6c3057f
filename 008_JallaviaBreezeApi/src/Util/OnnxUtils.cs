using System;
using System.IO;
using System.Linq;
using Google.Protobuf;
using Microsoft.ML.OnnxRuntime;
using NLog;
using Onnx;

namespace Jallavia.Breeze.Api.Util
{
    /// <summary>
    /// Session options for ONNX models and the preparation of model files exported for the runtime.
    /// </summary>
    public static class OnnxUtils
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Metadata key that marks a model file as prepared by TrimModel.
        /// </summary>
        public const string VersionKey = "BreezeVersion";

        /// <summary>
        /// Threads and execution settings of an inference session; 0 threads leaves the choice to
        /// ONNX Runtime.
        /// </summary>
        public class FineTuningParameters(
            int intraOpThreads,
            int interOpThreads = 0,
            ExecutionMode executionMode = ExecutionMode.ORT_SEQUENTIAL,
            GraphOptimizationLevel optimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL)
        {
            public int IntraOpThreads { get; } = intraOpThreads;
            public int InterOpThreads { get; } = interOpThreads;
            public ExecutionMode ExecutionMode { get; } = executionMode;
            public GraphOptimizationLevel OptimizationLevel { get; } = optimizationLevel;
        }

        /// <summary>
        /// Options for a new session. With hardware acceleration the CUDA provider is asked for on
        /// the given device; where it is not available the session runs on the CPU.
        /// </summary>
        public static SessionOptions GetPreFilledSessionOptions(bool useHardwareAcceleration, int? deviceId = null,
            FineTuningParameters fineTuningParameters = null)
        {
            var options = new SessionOptions();
            if (fineTuningParameters != null)
            {
                if (fineTuningParameters.IntraOpThreads > 0) options.IntraOpNumThreads = fineTuningParameters.IntraOpThreads;
                if (fineTuningParameters.InterOpThreads > 0) options.InterOpNumThreads = fineTuningParameters.InterOpThreads;
                options.ExecutionMode = fineTuningParameters.ExecutionMode;
                options.GraphOptimizationLevel = fineTuningParameters.OptimizationLevel;
            }

            if (useHardwareAcceleration)
            {
                try
                {
                    options.AppendExecutionProvider_CUDA(deviceId ?? 0);
                }
                catch (Exception e)
                {
                    Logger.Warn($"Hardware acceleration not available, using the CPU: {e.Message}");
                }
            }

            return options;
        }

        /// <summary>
        /// Prepares an exported model file in place: a Reshape node that only reshapes a graph output
        /// is removed (its input takes the output's name), outputs that pass an input through are
        /// dropped with what only they need, and the version is stored under VersionKey in the
        /// model's metadata.
        /// </summary>
        public static void TrimModel(string version, string modelFile)
        {
            var model = ModelProto.Parser.ParseFrom(File.ReadAllBytes(modelFile));
            var graph = model.Graph;
            var outputs = graph.Output.Select(o => o.Name).ToHashSet();
            foreach (var reshape in graph.Node.Where(n => n.OpType == "Reshape" && n.Output.Count == 1 && outputs.Contains(n.Output[0])).ToList())
            {
                var input = reshape.Input[0];
                var output = reshape.Output[0];
                // The node that produced the reshape's input now writes the graph output directly.
                if (graph.Input.Any(i => i.Name == input)) continue;
                foreach (var node in graph.Node)
                {
                    for (var i = 0; i < node.Output.Count; i++)
                        if (node.Output[i] == input) node.Output[i] = output;
                    for (var i = 0; i < node.Input.Count; i++)
                        if (node != reshape && node.Input[i] == input) node.Input[i] = output;
                }

                graph.Node.Remove(reshape);
                Logger.Debug($"Removed reshape of output {output}");
            }

            // Outputs that pass an input column through (e.g. "Label.output") are dropped, then the
            // nodes and inputs that serve no output, so the model runs on its features alone.
            var inputs = graph.Input.Select(i => i.Name).ToHashSet();
            foreach (var passThrough in graph.Output.Where(o => inputs.Any(i => o.Name == i + ".output" || o.Name == i + "_output")).ToList())
                graph.Output.Remove(passThrough);
            var needed = graph.Output.Select(o => o.Name).ToHashSet();
            foreach (var node in graph.Node.Reverse().ToList())
            {
                if (node.Output.Any(needed.Contains)) needed.UnionWith(node.Input);
                else graph.Node.Remove(node);
            }
            foreach (var unused in graph.Input.Where(i => !needed.Contains(i.Name)).ToList())
                graph.Input.Remove(unused);

            var entry = model.MetadataProps.FirstOrDefault(m => m.Key == VersionKey);
            if (entry == null) model.MetadataProps.Add(new StringStringEntryProto { Key = VersionKey, Value = version });
            else entry.Value = version;

            File.WriteAllBytes(modelFile, model.ToByteArray());
        }
    }
}
