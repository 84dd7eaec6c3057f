/*
 * Holds a classification model stage whose per-block prediction can be refined by child
 * classifiers attached to specific classes. After the parent writes class values into a result
 * row, each SubHolder picks the columns predicted as its class. It then runs its child on the
 * block and overwrites only those columns with the child's results. PoolNewFrame walks the same
 * tree, so the frame stack gets one classification frame per holder in the hierarchy.
 */
using System;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Factors.Category;
using Jallavia.Breeze.Api.RealTime;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Worker;
using Jallavia.Breeze.Api.Util.Matrix;

namespace Jallavia.Breeze.Api.RealTime.Holder
{
    public abstract class RtClassificationModelModuleHolder : RtModelModuleHolder
    {
        public readonly RtModelFrame PredictionFrame;
        private readonly RtModelFramePool _classificationFramePool;

        protected RtClassificationModelModuleHolder(Analyse analyse, RtModelParameters modelParameter, Util.Type.BandCount bandCount, Util.Type.LineWidth frameColumns, Util.Type.BandNames bandNames, int blocks, SegmentationList segmentations) : base(analyse, modelParameter, bandCount, frameColumns, bandNames, blocks, segmentations)
        {
            PredictionFrame = new RtModelFrame(analyse, BandNames, frameColumns, blocks, RtModelFrame.ModelFrameType.Classification);
            _classificationFramePool = CreateModelFramePool(frameColumns, blocks, analyse);
        }

        private RtModelFramePool CreateModelFramePool(Util.Type.LineWidth frameColumns, int blocks, Analyse analyse)
        {
            return RtModelFramePool.FromClassification(frameColumns, blocks, analyse);
        }

        /// <summary>
        /// The holder's own frame is added before its children's, recursively, which gives a
        /// depth-first order of model frames in the stack.
        /// </summary>
        public override void PoolNewFrame(RtFrameStack frameStack, int chunk, int blocks)
        {
            frameStack.AddModelFrame(_classificationFramePool.Frame(chunk));
            for (int i = 0; i < SubHolders.Count; i++)
            {
                SubHolders[i].Holder.PoolNewFrame(frameStack, chunk, blocks);
            }
        }

        /// <summary>
        /// Resolves the class by name and throws on an unknown name; CheckHierarchy runs against
        /// the child's category factor before the child is attached.
        /// </summary>
        public void AddSubHolder(RtClassificationModelModuleHolder holder, string connectionClass)
        {
            CatClass catClass = Analyse.CategoryFactor.GetClass(connectionClass);
            if (catClass == null)
            {
                throw new Exception("Cannot find connection class (" + connectionClass + ")");
            }
            Analyse.CategoryFactor.CheckHierarchy(holder.Analyse.CategoryFactor);
            AddSubHolder(holder, catClass);
        }

        public void AddSubHolder(RtClassificationModelModuleHolder holder, CatClass catClass)
        {
            SubHolders.Add(new SubHolder(holder, catClass, Blocks));
        }

        public override void CleanUp()
        {
            base.CleanUp();
            _classificationFramePool.CleanUp();
        }

        public virtual bool SupportsHierarchy => true;

        public class SubHolder
        {
            private readonly int _valueIdx;
            private readonly ReplaceIndex[] _replaceIndexBlockArray;

            /// <summary>
            /// Holds one replacement buffer per block, each created on first use in Apply.
            /// </summary>
            public SubHolder(RtClassificationModelModuleHolder holder, CatClass catClass, int blocks)
            {
                _valueIdx = catClass.ValueIdx;
                _replaceIndexBlockArray = new ReplaceIndex[blocks];
                Holder = holder;
            }

            public void Apply(RtFrameStack frameStack, RtFrame parentFrame, FloatMatrix parentResultMatrix, BlockInfo blockInfo)
            {
                int block = blockInfo.Block;
                ReplaceIndex replaceIndex;
                ReplaceIndex[] localReplaceIndexBlockArray = _replaceIndexBlockArray;
                int localBlock = block;
                // Sized to the parent result width; each column is added at most once, so the
                // buffer cannot overflow.
                if (localReplaceIndexBlockArray[localBlock] == null)
                {
                    localReplaceIndexBlockArray[localBlock] = new ReplaceIndex(parentResultMatrix.Columns);
                }
                replaceIndex = _replaceIndexBlockArray[block];
                replaceIndex.Clear();

                //Here, we find parentResultMatrix indexes where the parent result equals the analysis
                //result. These indexes are then used to update the subholders using the same input values.
                for (int i = 0; i < parentResultMatrix.Columns; i++)
                {
                    // Class values are stored as floats and truncated to int for the comparison.
                    if ((int)parentResultMatrix[0, i] == _valueIdx)
                    {
                        replaceIndex.Add(i);
                    }
                }
                // No column matched, so the child model is not run for this block.
                if (!_replaceIndexBlockArray[block].HasIndex())
                {
                    return;
                }
                // The child is evaluated on the whole block, but only matching columns are copied
                // back; with matches at columns 2 and 5, only those two parent entries change.
                Util.Matrix.FloatMatrix resultMatrix = Holder.Apply(frameStack, parentFrame, blockInfo);
                for (int i = 0; i < replaceIndex.Count; i++)
                {
                    int index = replaceIndex.IndexArray[i];
                    parentResultMatrix[0, index] = resultMatrix[0, index];
                }
            }

            public RtClassificationModelModuleHolder Holder { get; }
        }

        public class ReplaceIndex
        {
            /// <summary>
            /// Reused buffer: Clear only resets Count, and Add writes without a bounds check, so
            /// callers must add at most IndexArray.Length entries between clears.
            /// </summary>
            internal readonly int[] IndexArray;
            internal int Count;

            public ReplaceIndex(int size)
            {
                IndexArray = new int[size];
            }

            public void Add(int index)
            {
                IndexArray[Count++] = index;
            }

            public bool HasIndex()
            {
                return Count > 0;
            }

            public void Clear()
            {
                Count = 0;
            }
        }
    }
}
