/*
 * Applies a shared list of preprocessing modules in place to each block of a frame, but only to
 * blocks that the segmentation list reports as inside a sample. NewLine must run for a chunk
 * before Apply is called on its blocks, because NewLine points the segmentation at the current
 * frame stack.
 */
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Module;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.RealTime.Worker;
using Jallavia.Breeze.Api.Util.Type;

namespace Jallavia.Breeze.Api.RealTime.Holder.Method
{
    /// <summary>
    /// Only use for casual applys, this pass in frames/ module list before apply such that multiple modules can be applied at a time
    /// </summary>
    public class RtMlOperations
    {
        private readonly SegmentationList _segmentations;
        private readonly List<MlRtModule> _mlRtModules;
        private readonly List<IRtModule> _preProcessingModules;

        public RtMlOperations(SegmentationList segmentations,List<IRtModule> preProcessingModules)
        {
            _segmentations = segmentations;
            _mlRtModules = new List<MlRtModule>();
            _preProcessingModules = preProcessingModules;
        }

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

            // A non-positive inside-sample value, for example 0 for a block outside every sample,
            // returns early and leaves the block data untouched.
            if (insideSample <= 0)
            {
                return;
            }

            FloatMatrix localBlockData = preProcessingFrame.GetFloatMatrix(block);

            // Modules run in list order, and each sees the previous one's output because they all
            // modify the same matrix.
            for (int i = 0; i < _preProcessingModules.Count; i++)
            {
                _preProcessingModules[i].Apply(localBlockData, block);
            }
        }

        public void CleanUp()
        {
            _mlRtModules.ForEach(m => m.CleanUp());
        }
    }
}
