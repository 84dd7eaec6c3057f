/*
 * Works out which spectral bands the predictor actually needs and reduces every holder to them.
 * The band index arrays are collected from every optimizer, both from the raw holder tree and from
 * the analyse tree and its attached model holders. The configured RGB or all bands are added to
 * these, and the result is merged into one sorted set. From that set it builds the used-band list
 * and a reverse lookup from original band to position, then calls `Optimize` on every optimizer
 * with the used list. It also records whether SNV, centering or Savitzky-Golay preprocessing
 * appears in every model holder with the same settings. That lets a shared Savitzky-Golay step be
 * lifted into one preprocessing holder that runs once per block ahead of all models.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NLog;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Holder;
using Jallavia.Breeze.Api.RealTime.Module;
using Jallavia.Breeze.Api.RealTime.Worker;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.Type;

namespace Jallavia.Breeze.Api.RealTime;

public class RtOptimizer
{
    public RtOptimizer(RtFramePredictor predictor, BandCount bandCount, WorkflowInfo workflowInfo)
    {
        var incIdxList = CollectIncIdxListFromModels(predictor);

        if (workflowInfo.OptimizerRgbBands is { } optimizerRgbBands)
        {
            incIdxList.Add(optimizerRgbBands.Array());
        }

        if (workflowInfo.IncludeAllBands)
        {
            incIdxList.Add(bandCount.IndexArray());
        }
        else if (!predictor.HasModels)
        {
            // Without models and without all bands, the RGB bands are used so that at least those
            // are kept.
            incIdxList.Add(workflowInfo.RgbBands.Array());
        }

        var incIdxSet = new HashSet<int>();
        AllIdxSame = PopulateSetAndAnalyseIncIdxList(incIdxList, incIdxSet);

        UsedBandArray = CreateSortedIncIdxArray(incIdxSet);
        // Reverse lookup from original band index to its position in `UsedBandArray`, with -1
        // meaning unused. For example, 5 bands with used [1, 3] gives [-1, 0, -1, 1, -1]. Used
        // indices beyond the band count are skipped.
        ActualBandArray = new int[bandCount.Value];
        Array.Fill(ActualBandArray, -1);
        for (var i = 0; i < UsedBandArray.Length; i++)
        {
            var usedBand = UsedBandArray[i];
            if (usedBand < ActualBandArray.Length)
            {
                ActualBandArray[usedBand] = i;
            }
        }
        var snvMods = new List<IRtModule>();
        ImplicitSnv = ImplicitModule(predictor.RawHolder, typeof(SnvRtModule), snvMods);
        var centerModules = new List<IRtModule>();
        // Centering counts as implicit only if every model holder has it and all column vectors
        // are equal.
        ImplicitCenter = ImplicitModule(predictor.RawHolder, typeof(CenterRtModule), centerModules) &&
                         CenterSame(centerModules);
        _savitzkyModules = new List<IRtModule>();
        ImplicitSavitzky = ImplicitModule(predictor.RawHolder, typeof(SavitzkyGolayRtModule), _savitzkyModules) &&
                           SavizkySame(_savitzkyModules);

        // Logs the fraction of bands kept, but only when some were dropped.
        if (UsedBandArray.Length < predictor.BandCount.Value)
        {
            Logger.Info($"Predictor using {UsedBandArray.Length} of {predictor.BandCount.Value} bands " +
                        $"({((double)UsedBandArray.Length / predictor.BandCount.Value).ToPercent(useZero: true)})");
        }

        // Runs last so that every holder sees the final used-band list.
        ForEach(predictor, holder => holder.Optimize(UsedBandArray));
    }

    /// <summary>
    /// Compares neighbouring modules by column vector length and then element by element; equal
    /// neighbours imply all are equal. Lists with zero or one entry return true.
    /// </summary>
    private static bool CenterSame(List<IRtModule> modules)
    {
        for (var i = 1; i < modules.Count; i++)
        {
            var previous = (CenterRtModule)modules[i - 1];
            var current = (CenterRtModule)modules[i];
            if (previous.ColumnVector.Length == current.ColumnVector.Length)
            {
                for (var j = 0; j < previous.ColumnVector.Length; j++)
                {
                    if (previous.ColumnVector.Data[j] != current.ColumnVector.Data[j])
                    {
                        return false;
                    }
                }
            }
            else
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Neighbouring modules must match in window Left and Right and in every coefficient.
    /// </summary>
    private static bool SavizkySame(List<IRtModule> modules)
    {
        for (var i = 1; i < modules.Count; i++)
        {
            var previous = (SavitzkyGolayRtModule)modules[i - 1];
            var current = (SavitzkyGolayRtModule)modules[i];
            if (previous.Left == current.Left && previous.Right == current.Right)
            {
                for (var j = 0; j < previous.Coefficients.Length; j++)
                {
                    if (previous.Coefficients[j] != current.Coefficients[j])
                    {
                        return false;
                    }
                }
            }
            else
            {
                return false;
            }
        }

        return true;
    }

    public int[] UsedBandArray { get; }

    public int[] ActualBandArray { get; }
    public bool AllIdxSame { get; }
    public bool ImplicitSnv { get; }
    public bool ImplicitCenter { get; }
    public bool ImplicitSavitzky { get; }

    private static List<int[]> CollectIncIdxListFromModels(RtFramePredictor predictor)
    {
        var incIdxList = new List<int[]>();
        ForEach(predictor, optimizer =>
        {
            var holderIncIdxArray = optimizer.IncIdxArray;
            if (holderIncIdxArray != null)
            {
                incIdxList.Add(holderIncIdxArray);
            }
        });
        return incIdxList;
    }

    /// <summary>
    /// Fills the set with every index. It returns true only if all arrays share one length and no
    /// array after the first adds an index not seen before. For example, [1, 2, 3] and [3, 2, 1]
    /// give true, while [1, 2] and [1, 3] give false. An empty list gives true.
    /// </summary>
    public static bool PopulateSetAndAnalyseIncIdxList(IList<int[]> incIdxList, HashSet<int> incIdxSet)
    {
        var sameLength = true;
        int? lastLength = null;
        foreach (var bandArray in incIdxList)
        {
            foreach (var incIdx in bandArray)
            {
                if (incIdxSet.Contains(incIdx) == false)
                {
                    incIdxSet.Add(incIdx);
                    if (lastLength != null)
                    {
                        sameLength = false;
                    }
                }
            }

            if (lastLength is null)
            {
                lastLength = bandArray.Length;
            }
            else if (lastLength != bandArray.Length)
            {
                sameLength = false;
            }
        }

        return sameLength;
    }

    /// <summary>
    /// True only when at least two model holders exist and each of them has a module of exactly
    /// this runtime type. Non-model holders are not counted, and a model holder without
    /// preprocessing counts as a miss.
    /// </summary>
    private static bool ImplicitModule(RtModuleHolder rootHolder, Type moduleClass, List<IRtModule>? modules)
    {
        var moduleCountHolder = new IntHolder(0);
        var countHolder = new IntHolder(0);
        ForEachHolder(rootHolder, holder =>
        {
            if (holder is not RtModelModuleHolder modelHolder)
            {
                return;
            }

            var preProcessingModules = modelHolder.PreProcessingModules;
            if (preProcessingModules != null)
            {
                var module = GetModule(preProcessingModules, moduleClass);
                if (module != null)
                {
                    moduleCountHolder.Increase();
                    modules?.Add(module);
                }
            }

            countHolder.Increase();
        });
        return moduleCountHolder.Value >= 2 && moduleCountHolder.Value == countHolder.Value;
    }

    private static int[] CreateSortedIncIdxArray(HashSet<int> incIdxSet)
    {
        int[] incIdxArray = incIdxSet.ToArray();
        Array.Sort(incIdxArray);
        return incIdxArray;
    }

    /// <summary>
    /// When Savitzky-Golay is implicit, one shared instance moves into a new holder that wraps all
    /// root children. It is removed from each model holder, so it runs once per block instead of
    /// once per model.
    /// </summary>
    private void InsertPreprocessingHolder(RtModuleHolder rootHolder, int[] incIdxArray, LineWidth lineWidth, BandNames bandNames, int blocks)
    {
        if (ImplicitSavitzky == false)
        {
            return;
        }

        var preProcessingModuleHolder = new PreProcessingHolder(incIdxArray, lineWidth, bandNames, blocks);
        if (ImplicitSavitzky)
        {
            preProcessingModuleHolder.AddModule(_savitzkyModules[0]);
        }

        ForEachHolder(rootHolder, holder =>
        {
            if (holder is RtModelModuleHolder modelHolder)
            {
                var preProcessingModules = modelHolder.PreProcessingModules;
                if (ImplicitSavitzky)
                {
                    preProcessingModules.Remove(GetModule(preProcessingModules, typeof(SavitzkyGolayRtModule)));
                }
            }
        });

        var children = rootHolder.Children;
        foreach (RtModuleHolder holder in children)
        {
            preProcessingModuleHolder.AddHolder(holder);
        }

        children.Clear();
        children.Add(preProcessingModuleHolder);
    }

    /// <summary>
    /// Copies the used rows of the parent frame into its own frame for each block and applies its
    /// preprocessing modules in place. It then passes its frame to the child holders. It yields no
    /// result frame of its own.
    /// </summary>
    private class PreProcessingHolder : RtModuleHolder
    {
        private readonly RtFrame _frame;
        private readonly int _blocks;

        public PreProcessingHolder(int[] incIdxArray, LineWidth lineWidth, BandNames bandNames, int blocks) : base("Preprocessing")
        {
            _frame = new RtFrame(new BlockLayout(lineWidth, blocks), new BandCount(incIdxArray.Length), lineWidth, bandNames, null);
            IncIdxArray = incIdxArray;
            _blocks = blocks;
        }

        private readonly List<IRtModule> PreProcessingModules = new();
        private int[][]? _incInxBlock;

        public void AddModule(IRtModule module)
        {
            PreProcessingModules.Add(module);
        }

        public override FloatMatrix? Apply(RtFrameStack frameStack, RtFrame parentFrame, BlockInfo blockInfo)
        {
            var block = blockInfo.Block;
            // `_incInxBlock` is filled only by `Optimize`, which must run before `Apply`.
            parentFrame.CopySpecificRows(_incInxBlock[block], _frame, block);
            var matrix = _frame.GetFloatMatrix((BlockIndex)block);
            for (var i = 0; i < PreProcessingModules.Count; i++)
            {
                PreProcessingModules[i].Apply(matrix, block);
            }

            for (var i = 0; i < Holders.Count; i++)
            {
                Holders[i].Apply(frameStack, _frame, blockInfo);
            }

            return null;
        }

        public override RtFrame? GetResultFrame(RtFrameStack frameStack)
        {
            return null;
        }

        public override void PoolNewFrame(RtFrameStack frameStack, int chunk, int blocks)
        {
        }

        /// <summary>
        /// Rewrites each band index as its position in the optimized list, then rebuilds the
        /// per-block row indices.
        /// </summary>
        public override void Optimize(int[] optimizedIncIdxArray)
        {
            for (var i = 0; i < IncIdxArray.Length; i++)
            {
                IncIdxArray[i] = RtModelModuleHolder.IndexOf(optimizedIncIdxArray, IncIdxArray[i]);
            }

            _incInxBlock = RtModelModuleHolder.UpdateIncIdxBlock(_frame, optimizedIncIdxArray.Length, IncIdxArray, _blocks, _incInxBlock);
        }
    }

    /// <summary>
    /// Matches on exact runtime type, so subclasses are not found; the first match wins.
    /// </summary>
    private static IRtModule? GetModule(List<IRtModule> modules, Type moduleClass)
    {
        foreach (var module in modules)
        {
            if (module.GetType() == moduleClass)
            {
                return module;
            }
        }

        return null;
    }
    public interface IModelHolderDescriptor
    {
        RtModuleHolder? ModelHolder { get; set; }
    }

    /// <summary>
    /// Visits the raw holder tree first, then the analyse tree.
    /// </summary>
    private static void ForEach(RtFramePredictor predictor, Action<IOptimizer> callback)
    {
        ForEachHolder(predictor.RawHolder, callback);
        ForEachNode(predictor.AnalyseTree.Root, (_, optimizer) => { callback(optimizer); });
    }

    /// <summary>
    /// Pre-order: the holder itself, then its children, then each sub-holder of a classification
    /// holder.
    /// </summary>
    private static void ForEachHolder(RtModuleHolder holder, Action<IOptimizer> callback)
    {
        (holder as IOptimizer)?.Also(it => { callback.Invoke(it); });
        foreach (RtModuleHolder child in holder.Children)
        {
            ForEachHolder(child, callback);
        }

        if (holder is RtClassificationModelModuleHolder rtClassificationModelModuleHolder)
        {
            foreach (RtClassificationModelModuleHolder.SubHolder subHolder in rtClassificationModelModuleHolder.SubHolders)
            {
                ForEachHolder(subHolder.Holder, callback);
            }
        }
    }

    /// <summary>
    /// For each node, the function itself is visited if it is an optimizer, then any model holder
    /// it carries, then the child nodes in order.
    /// </summary>
    public static void ForEachNode(FunctionTreeNode node, Action<FunctionTreeNode, IOptimizer> callback)
    {
        (node.Function as IOptimizer)?.Also(it => { callback(node, it); });

        (node.Function as IModelHolderDescriptor)?.Also(functionMLModelFunction =>
        {
            if (functionMLModelFunction.ModelHolder is not null)
            {
                ForEachHolder(functionMLModelFunction.ModelHolder, opt => { callback(node, opt); });
            }
        });

        foreach (FunctionTreeNode child in node.ChildList)
        {
            ForEachNode(child, callback);
        }
    }

    public interface IOptimizer
    {
        void Optimize(int[] optimizedIncIdxArray);
        int[] IncIdxArray { get; set; }
    }

    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    private readonly List<IRtModule> _savitzkyModules;
}
