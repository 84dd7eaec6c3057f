/*
 * Collects frame stacks through Clear and Add. For each block handed out by a worker pool, it runs
 * the predictor on every collected stack, with a BlockInfo carrying the stack's index and the
 * stack count. FrameStacks is created only by Clear, so Clear must run before the first Add.
 */
using RealTime.Worker;
using Jallavia.Breeze.Api.RealTime.Frames;

namespace Jallavia.Breeze.Api.RealTime.Worker
{
    public class PredictWork : IWork
    {
        private readonly RtFramePredictor predictor;

        public RtFrameStackList FrameStacks;

        public PredictWork(RtFramePredictor predictor)
        {
            this.predictor = predictor;
        }

        public void Clear()
        {
            FrameStacks = new RtFrameStackList();
        }

        public void Add(RtFrameStack frameStack)
        {
            FrameStacks.Add(frameStack);
        }

        public void Perform(int thread, int block)
        {
            for (var i = 0; i < FrameStacks.Count; i++)
            {
                predictor.ApplyBlock(FrameStacks[i], new BlockInfo(FrameStacks[i], i, thread, block, FrameStacks.Count));
            }
        }
    }
}
