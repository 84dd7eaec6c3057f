using System;
using System.Collections.Generic;
using System.Linq;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Worker;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.Type;
using BandCount = Jallavia.Breeze.Api.Util.Type.BandCount;
using BandNames = Jallavia.Breeze.Api.Util.Type.BandNames;
using LineWidth = Jallavia.Breeze.Api.Util.Type.LineWidth;
using MaxSignal = Jallavia.Breeze.Api.Util.Type.MaxSignal;

namespace Jallavia.Breeze.Api.RealTime.Holder
{
    /// <summary>
    ///     The <see cref="RtModelModuleHolder" /> is the alpha and omega of RT applications.
    ///     Contrary to the base <see cref="RtModuleHolder" />, it will contain multiple <see cref="IRtModule" />.
    ///     We only foresee specific implementations, don't try to create new inheritance.
    ///     Several Rts will need to be written to fully support the Breeze Analysis Tree.
    ///     Sometimes it's wise or needed to insert modules that don't directly impact the final result.
    /// </summary>
    public abstract class RtModelModuleHolder : RtModuleHolder
    {
        protected readonly RtFrame _preProcessingFrame;
        private readonly RtWorkflow.ReferenceConvertTo? _convertTo;
        private int[][] _incInxBlock;
        public int[][] ReuseBlock;

        /// <summary>
        ///     For segments with only active pixels, sometimes we will redundantly loop over the image / pixels.
        ///     This can happen for instance ONLY for SegmentationModules.
        /// </summary>
        public readonly SegmentationList Segmentations;

        protected RtModelModuleHolder(Analyse analyse, RtModelParameters modelParameters, BandCount bandCount, LineWidth frameColumns,
                                      BandNames rowsBandNames, int blocks, SegmentationList segmentations) : base(analyse.Uid)
        {
            Analyse = analyse;
            Blocks = blocks;
            BandCount = bandCount;
            LineWidth = frameColumns;
            RowsBandNames = rowsBandNames;
            Segmentations = segmentations;

            BandNames = CreateBandNamesFromVariableNames(analyse, modelParameters);
            var bandIncIdxArray = modelParameters.VariableIndexFromBandNames(rowsBandNames);
            if(bandIncIdxArray != null)
            {
                // The clone keeps later remapping in Optimize from writing into the array returned
                // by the model parameters.
                IncIdxArray = (int[]) bandIncIdxArray.Clone();
            }
            else
            {
                // With no band mapping from the model, every parent row is used in order, e.g. 4
                // bands give 0,1,2,3.
                IncIdxArray = new int[bandCount.Value];
                for(var i = 0; i < IncIdxArray.Length; i++)
                {
                    IncIdxArray[i] = i;
                }
            }

            // The frame is sized to the included bands only, so it can be smaller than the parent
            // frame.
            _preProcessingFrame = new RtFrame(new BlockLayout(frameColumns, blocks), new BandCount(IncIdxArray.Length), frameColumns,
                                              new BandNames(BandNames));

            var analyzeConvertTo = Analyse.ConvertTo;
            var workflowConvertTo = Analyse.Parent.Workflow.ConvertTo;
            // An analysis may convert to a lower reference level than the workflow but never a
            // higher one, because the workflow only produces frames up to its own level.
            if(analyzeConvertTo != null && !analyzeConvertTo.Equals(RtWorkflow.ReferenceConvertTo.None))
            {
                _convertTo = analyzeConvertTo;
                if(_convertTo.Value > workflowConvertTo)
                {
                    throw new Exception(
                        $"{Analyse.Name} convert to ({_convertTo}) is higher than workflow convert to ({workflowConvertTo})");
                }
            }
            else
            {
                _convertTo = workflowConvertTo;
            }
        }

        public sealed override Analyse Analyse { get; }
        public IList<string> BandNames { get; }
        public int Blocks { get; }
        public BandCount BandCount { get; }
        public LineWidth LineWidth { get; }
        public BandNames RowsBandNames { get; }
        public WorkflowInfo Info { get; set; }
        public IList<RtClassificationModelModuleHolder.SubHolder> SubHolders { get; } = new List<RtClassificationModelModuleHolder.SubHolder>();

        /// <summary>
        ///     The <see cref="RtModelModuleHolder.PreProcessingModules" /> are called before calling the <see cref="ApplyLocal" />.
        /// </summary>
        public List<IRtModule> PreProcessingModules { get; } = new List<IRtModule>();

        /// <summary>
        ///     The pre-processing frame is the frame used data is copied into before preprocessing is applied. There is two
        ///     versions of this function depending on you _preProcessingFrame_ is frozen or not.
        /// </summary>
        /// <param name="frameStack">the frame stack used as reference</param>
        /// <returns></returns>
        protected virtual RtFrame PreProcessingFrame(RtFrameStack frameStack)
        {
            return _preProcessingFrame;
        }

        protected virtual bool ShouldCopyIntoFrame => true;

        public sealed override FloatMatrix Apply(RtFrameStack frameStack, RtFrame parentFrame, BlockInfo blockInfo)
        {
            var resultFrame = (RtModelFrame) GetResultFrame(frameStack);
            var block = blockInfo.Block;
            var modelResult = resultFrame.GetFloatMatrix(block);
            // Reuse only happens for holders without sub holders and when a previous prediction
            // exists; otherwise the block is computed again.
            if(ReuseBlock != null && SubHolders.Count == 0 && frameStack.PredictionFrame != null)
            {
                // Paste the previous frame's result model.
                frameStack.PredictionFrame.CopyFrameBlock(modelResult, ReuseBlock[block]);
            }
            else if(Segmentations.AnySet(block))
            {
                var convertFrame = frameStack.GetFrame(_convertTo, parentFrame);
                var preProcessingFrame = PreProcessingFrame(frameStack);
                // Subclasses that fill the pre-processing frame themselves turn this copy off.
                if(ShouldCopyIntoFrame)
                {
                    // This uses _incInxBlock, so Optimize must have run before the first Apply;
                    // otherwise the array is null.
                    convertFrame.CopySpecificRows(_incInxBlock[block], preProcessingFrame, block);
                }

                ApplyLocal(preProcessingFrame, resultFrame, blockInfo);

                // Sub holders read the converted frame, not the pre-processed one, and write into
                // the same model result block.
                foreach(var child in SubHolders)
                {
                    child.Apply(frameStack, convertFrame, modelResult, blockInfo);
                }
            }
            else
            {
                // Blocks with no segmented pixels still return a zeroed result, so stale values
                // from a pooled frame never leak out.
                Array.Fill(modelResult.Data, 0.0f);
            }

            return modelResult;
        }

        public sealed override RtFrame GetResultFrame(RtFrameStack frameStack)
        {
            return frameStack.ModelFrame(Analyse);
        }

        public override FloatMatrix ApplyAndReturnOutsideOfHolderHierarchy(RtFrame frame)
        {
            var frameStack = new RtFrameStack();
            // A private frame stack with one chunk is built so the holder can run without its
            // parent hierarchy.
            PoolNewFrame(frameStack, 0, Blocks);
            // The whole frame is processed as block 0 of chunk 0.
            var result = Apply(frameStack, frame, new BlockInfo(frameStack, 0, 0, 0, 1));
            frame.ReleaseIntoPool();
            return result;
        }

        public override void Optimize(int[] optimizedIncIdxArray)
        {
            // Each included parent row is mapped to its position in the optimized parent row
            // order; a row missing from it throws in IndexOf.
            for(var i = 0; i < IncIdxArray.Length; i++)
            {
                IncIdxArray[i] = IndexOf(optimizedIncIdxArray, IncIdxArray[i]);
            }

            _incInxBlock = UpdateIncIdxBlock(_preProcessingFrame, optimizedIncIdxArray.Length, IncIdxArray, Blocks, _incInxBlock);
        }


        /// <summary>
        ///     The <see cref="UpdateIncIdxBlock" /> method optimizes the the <code>int[][]</code> for performance of the
        ///     holder.
        ///     It must be called from <see cref="RtModelModuleHolder.Optimize" />.
        /// </summary>
        /// <param name="referenceFrame"></param>
        /// <param name="parentRows">
        ///     Supply the still un-optimized version of <code>IncIdxArray.Count</code>
        ///     You can get <code>IncIdxArray.Count</code> in <code>Optimize([IncIdxArray (non optimized])</code>
        /// </param>
        /// <param name="incIdxArray">IncIdxArray must be optimized</param>
        /// <param name="blocks"></param>
        /// <param name="previousIncIdxArray"></param>
        /// <returns></returns>
        public static int[][] UpdateIncIdxBlock(RtFrame referenceFrame, int parentRows, int[] incIdxArray, int blocks,
                                                int[][] previousIncIdxArray)
        {
            int[][] incIdxBlock = null;
            // The previous arrays are reused only when the block count and every block's column
            // count still match; each entry is rebuilt either way.
            if(previousIncIdxArray?.GetLength(0) == blocks)
            {
                if(Enumerable.All(Enumerable.Range(0, blocks),
                    b => referenceFrame.GetFloatMatrix(b).Columns == previousIncIdxArray[b].Length))
                {
                    incIdxBlock = previousIncIdxArray;
                }
            }

            if(incIdxBlock == null)
            {
                incIdxBlock = new int[blocks][];
            }

            for(var block = 0; block < blocks; block++)
            {
                var blockColumns = referenceFrame.GetFloatMatrix(block).Columns;
                // Indices are laid out column by column: for each column, one entry per included
                // band, offset by parentRows per column. For example, with bands {1,3}, parentRows
                // 5 and 2 columns this gives 1,3,6,8.
                incIdxBlock[block] = new int[incIdxArray.Length * blockColumns];
                var j = 0;
                var blockOffset = 0;
                for(var col = 0; col < blockColumns; col++)
                {
                    for(var i = 0; i < incIdxArray.Length; i++)
                    {
                        incIdxBlock[block][j++] = incIdxArray[i] + blockOffset;
                    }

                    blockOffset += parentRows;
                }
            }

            return incIdxBlock;
        }

        /// <summary>
        /// A linear search, so its cost grows with the optimized array length; it only runs during
        /// optimization.
        /// </summary>
        public static int IndexOf(int[] optimizedIncIdxArray, int index)
        {
            for(var j = 0; j < optimizedIncIdxArray.Length; j++)
            {
                if(optimizedIncIdxArray[j] == index)
                {
                    return j;
                }
            }

            throw new Exception("Cannot find index " + index);
        }

        public override void CleanUp()
        {
            base.CleanUp();
            PreProcessingModules.ForEach(m => m.CleanUp());
            PreProcessingModules.Clear();
            _preProcessingFrame?.CleanUp();
        }

        protected internal abstract IList<string> CreateBandNamesFromVariableNames(Analyse analyse, RtModelParameters modelParameter);

        /// <summary>
        ///     Helper class for <see cref="BandNames" />. Written for <see cref="RTClassificationModule" /> for UMAP/HDBSCAN.
        /// </summary>
        public enum ApplyTo
        {
            /// <summary>
            ///     The pixel band names will be provide in the report as "{Name} {Bandname}" e.g. "Buttons 1000 nm" or "Buttons
            ///     2000nm".
            /// </summary>
            Pixel,

            /// <summary>
            ///     The object band names format of "{Name} {Cluster Number} {Bandname}" e.g. "Buttons 0 1000 nm" or "Buttons 0
            ///     2000".
            /// </summary>
            Object
        }

        protected internal abstract void ApplyLocal(RtFrame preProcessingFrame, RtModelFrame resultFrame, BlockInfo blockInfo);

        /// <summary>
        ///     Used with multiple stage ML algorithms, most notably UMAP/HDBSCAN.
        /// </summary>
        /// <returns></returns>
        public virtual List<ValueTuple<string, int>> GetInputAnalyseProperty()
        {
            return new List<(string, int)>();
        }
    }
}
