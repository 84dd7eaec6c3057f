/*
 * Computes the absorbance stage of the real-time chain one block at a time. The parent block is
 * copied into the stack's absorbance frame, transformed in place, passed to each child holder, and
 * finally given to an optional averaging module. Frames come from a pool chosen at construction
 * and are attached to the stack per chunk by PoolNewFrame.
 */
using System;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Module;
using Jallavia.Breeze.Api.RealTime.Worker;

namespace Jallavia.Breeze.Api.RealTime.Holder
{
    public sealed class RtAbsorbanceModuleHolder : RtModuleHolder, AverageRtModule.IAverageRtModuleHolder
    {
        public AbsorbanceRtModule AbsorbanceRealtimeModule { get; }

        private AverageRtModule averageRtModule = null;

        public RtAbsorbanceModuleHolder(Util.Type.BandCount frameRows, Util.Type.LineWidth frameColumns, Util.Type.BandNames bandNames, int chunks, int blocks, bool keepFramesInPool) : base("Absorbance")
        {
            AbsorbanceRealtimeModule = new AbsorbanceRtModule();
            // When keepFramesInPool is set, the pool hands out RtFrameAbsorbance frames that hold
            // a reference to that pool; otherwise a fixed pool sized by chunks and blocks is used.
            framePool = keepFramesInPool ? new RtFrameAbsorbancePool(frameRows, frameColumns, bandNames, blocks) : (IFrameReleasePool)new RtFramePoolFixed(frameRows, frameColumns, bandNames, chunks, blocks);
            RealtimeVariables.Add(new Util.Variable.RtBasicVariable(this, Name, new[] { 0f, 1f }));
        }

        public override Util.Matrix.FloatMatrix Apply(RtFrameStack frameStack, RtFrame parentFrame, BlockInfo blockInfo)
        {
            int block = blockInfo.Block;
            RtFrame absorbanceFrame = frameStack.AbsorbanceFrame;
            Util.Matrix.FloatMatrix resultMatrix = absorbanceFrame.GetFloatMatrix(block);
            resultMatrix.CopyFrom(parentFrame.GetFloatMatrix(block));

            AbsorbanceRealtimeModule.Apply(resultMatrix, block);

            // Children receive the already transformed absorbance frame as their parent, and
            // averaging runs after them on the same matrix.
            for (int i = 0; i < Holders.Count; i++)
            {
                Holders[i].Apply(frameStack, absorbanceFrame, blockInfo);
            }

            averageRtModule?.Apply(resultMatrix, block);
            
            // The result stays in frameStack.AbsorbanceFrame and is read through GetResultFrame,
            // not through the return value.
            return null;
        }

        public override RtFrame GetResultFrame(RtFrameStack frameStack)
        {
            return frameStack.AbsorbanceFrame;
        }

        public override void PoolNewFrame(RtFrameStack frameStack, int chunk, int blocks)
        {
            frameStack.AbsorbanceFrame = framePool.Frame(chunk);
        }

        public override void Optimize(int[] optimizedIncIdxArray)
        {
            framePool.Optimize(optimizedIncIdxArray);
        }

        /// <summary>
        /// Optional; while it is unset, Apply and CleanUp skip averaging.
        /// </summary>
        public void SetAverageRtModule(AverageRtModule averageRtModule)
        {
            this.averageRtModule = averageRtModule;
        }

        public override void CleanUp()
        {
            base.CleanUp();
            averageRtModule?.CleanUp();
        }

        private class RtFrameAbsorbancePool : RtFramePool
        {
            public RtFrameAbsorbancePool(Util.Type.BandCount bandCount, Util.Type.LineWidth lineWidth, Util.Type.BandNames bandNames, int blocks) : base(bandCount, lineWidth, bandNames, blocks, 300)
            {
            }

            protected override RtFrame CreateFrame(BlockLayout blockLayout, Util.Type.BandCount frameRows, Util.Type.LineWidth frameColumns, Util.Type.BandNames bandNames)
            {
                return new RtFrameAbsorbance(blockLayout, frameRows, frameColumns, bandNames, this);
            }
        }
    }
}
