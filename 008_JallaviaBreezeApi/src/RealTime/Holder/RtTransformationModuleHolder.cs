/*
 * Makes a separate, transformed copy of the parent data that other modules can fetch from the
 * frame stack by this holder's Id. For each block, Apply copies the parent block into this
 * holder's own frame and then runs the transformation modules on that copy in list order.
 * PoolNewFrame must register the frame under the Id before Apply, because GetResultFrame looks the
 * frame up by that Id.
 */
using System;
using System.Collections.Generic;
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
    ///     Populates a separate result frame that will be used by RTMOdules with key = Id (e.g. PCA).
    /// </summary>
    public class RtTransformationModuleHolder : RtModuleHolder
    {
        /// <summary>
        /// Applied in list order on the same matrix, so each module works on the output of the one
        /// before it.
        /// </summary>
        private readonly IList<IRtModule> _transformationModules;

        public RtTransformationModuleHolder(IList<IRtModule> transformationModules, BandCount frameRows, LineWidth frameColumns,
                                            BandNames bandNames, int blocks)
            : base("Transformation")
        {
            _transformationModules = transformationModules;
            // A new unique Id per instance gives each transformation holder its own slot in the
            // frame stack.
            Id = UniqueUid.UniqueId;
            framePool = new RtFramePool(frameRows, frameColumns, bandNames, blocks);
        }

        public sealed override string Id { get; }

        public sealed override FloatMatrix Apply(RtFrameStack frameStack, RtFrame parentFrame, BlockInfo blockInfo)
        {
            var resultFrame = GetResultFrame(frameStack);
            var block = blockInfo.Block;
            // Copying first means the modules change only this holder's frame; the parent block
            // keeps its values.
            resultFrame.GetFloatMatrix(block).CopyFrom(parentFrame.GetFloatMatrix(block));
            for(var h = 0; h < _transformationModules.Count; h++)
            {
                _transformationModules[h].Apply(resultFrame.GetFloatMatrix(block), block);
            }

            // The transformed data is read back through the frame stored under Id, so no matrix is
            // returned.
            return null;
        }

        public sealed override RtFrame GetResultFrame(RtFrameStack frameStack)
        {
            return frameStack.GetFrame(Id);
        }

        /// <summary>
        /// Band optimization is not supported here; any call throws NotSupportedException.
        /// </summary>
        public override void Optimize(int[] optimizedIncIdxArray)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Takes this chunk's frame from the pool and stores it in the frame stack under Id, where
        /// GetResultFrame finds it.
        /// </summary>
        public sealed override void PoolNewFrame(RtFrameStack frameStack, int chunk, int blocks)
        {
            frameStack.AddFrame(Id, framePool.Frame(chunk));
        }
    }
}
