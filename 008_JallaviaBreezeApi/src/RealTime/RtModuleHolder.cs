/*
 * Abstract node in a tree of real-time processing holders. Each holder has a name, child holders,
 * its own real-time variables and a frame pool that subclasses supply. Subclasses implement how a
 * holder applies itself to frames, pools a new frame and optimizes, while this base walks the
 * tree. PopulateFrameStackAccordingToHolderStructure pools the holder's own frame before recursing
 * into each child in list order, so every parent's frame is pooled before its descendants' frames.
 */
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Worker;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.References;
using Jallavia.Breeze.Api.Util.Variable;
using System.Collections.Generic;
using Jallavia.Breeze.Api.Entry.Analyses;

namespace Jallavia.Breeze.Api.RealTime
{
    public abstract class RtModuleHolder : RtOptimizer.IOptimizer{
        private string _name;
        protected internal List<RtModuleHolder> Holders;

        protected IFrameReleasePool framePool;

        public abstract FloatMatrix Apply(RtFrameStack frameStack, RtFrame parentFrame, BlockInfo blockInfo);

        public abstract RtFrame GetResultFrame(RtFrameStack frameStack);

        public abstract void PoolNewFrame(RtFrameStack frameStack, int chunk, int blocks);

        public abstract void Optimize(int[] optimizedIncIdxArray);

        protected RtModuleHolder(string name) {
            _name = name;
            Holders = new List<RtModuleHolder>();
            RealtimeVariables = new List<RtBasicVariable>();
        }

        public string Name {
            get { return _name; }
        }

        public virtual IList<RtModuleHolder> Children {
            get {
                return Holders;
            }
        }

        /// <summary>
        /// Base defaults are no analysis, no id, no result outside the hierarchy, and every frame
        /// required; subclasses override them as needed.
        /// </summary>
        public virtual Analyse Analyse {
            get {
                return null;
            }
        }

        public virtual string Id {
            get {
                return null;
            }
        }

        public virtual void AddHolder(RtModuleHolder holder) {
            Holders.Add(holder);
        }

        public List<RtBasicVariable> RealtimeVariables { get; }

        /// <summary>
        /// When the pool is unset, clean-up does nothing. IsFixedPool has no such check and needs
        /// the pool assigned.
        /// </summary>
        public virtual void CleanUp() {
			if(framePool != null)
				framePool.CleanUp();
        }



        public void PopulateFrameStackAccordingToHolderStructure(RtFrameStack frameStack, int chunk, int blocks)
        {
            PoolNewFrame(frameStack, chunk, blocks);
            for (int i = 0; i < Children.Count; i++)
            {
                Children[i].PopulateFrameStackAccordingToHolderStructure(frameStack, chunk, blocks);
            }
        }

        public virtual FloatMatrix ApplyAndReturnOutsideOfHolderHierarchy(RtFrame frame)
        {
            return null;
        }

        public int[] IncIdxArray { get; set; }

        public bool IsFixedPool
        {
            get
            {
                return framePool.IsFixedPool;
            }
        }

        public interface IReferencesHolder
        {
            void SetLatestReferences(RtReference references, int blocks, bool calculatePixelMask);
        }

        public override string ToString() {
            return _name;
        }

        public virtual bool RequireAllFrames() {
            return true;
        }
    }
}
