/*
 * Segments pixels by the class value that a sample model writes in the first row of its model
 * frame. By default a pixel is inside when its truncated class value is above 0. The inverse
 * parameter switches selection to pixels whose value is exactly 0. Init copies that choice into
 * _inside, which both the line counter and the per-pixel test read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Module;
using Jallavia.Breeze.Api.RealTime.Strategy;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Segmentation.Model
{
    public class ModelSegmentation : AbstractModelSegmentation
    {
        public override bool IsInverse => _inverseParameter.IsInverse;        

        private readonly InverseParameter _inverseParameter;
        /// <summary>
        /// Stays true until Init copies the parameter, so a later change to the parameter takes
        /// effect only at the next Init.
        /// </summary>
        private bool _inside = true;

        public ModelSegmentation(AbstractSegmentationInfo info) : base(info)
        {
            AddParameter(_inverseParameter = new InverseParameter());
            AddOutput("value");
        }

        public override void Init(RtWorkflow rtWorkflow, WorkflowInfo workflowInfo, FunctionTreeNode node, RtModuleHolder holder)
        {
            base.Init(rtWorkflow, workflowInfo, node, holder);
            _inside = _inverseParameter.IsInside;
            if (workflowInfo?.BandCount != null)
            {
                // Every band index is included, so a band count of 3 gives 0, 1 and 2; with no
                // band count the inherited array is kept.
                IncIdxArray = Enumerable.Range(0, workflowInfo.BandCount.Value).ToArray();
            }
        }

        protected sealed override void PixelCountWithSampleInLine(RtFrameStack frameStack, RtFrame frame, SampleInLine line)
        {
            var len = frame.Columns.Value;
            if (_inside)
            {
                for (int i = 0; i < len; i++)
                {
                    // The cast truncates, so 0.9 counts as 0 and is outside. A negative value is
                    // outside in both modes, since it is neither above 0 nor equal to 0.
                    line[i] = ((int)frame[0, i]) > 0;
                }
            }
            else
            {
                for (int i = 0; i < len; i++)
                {
                    line[i] = ((int)frame[0, i]) == 0;
                }
            }
        }
        public sealed override bool GetSegmentationValue(RtFrameStack frameStack, RtFrame mf, int i)
        {
            // Applies the same rule as the line counter, so both ways of testing a pixel agree.
            int classValue = (int)mf[0, i];

            if (_inside)
            {
                return classValue > 0;
            }
            return classValue == 0;
        }

        public override IList<Analyse.ModelType> ModelTypes => new List<Analyse.ModelType> {Analyse.ModelType.Sample};

        #region Parameter
        public class ModelSegmentationInfo : AbstractSegmentationInfo
        {
            public override AbstractBreezeFunction CreateFunction()
            {
                return new ModelSegmentation(this);
            }
            public override string Name => "ModelSegmentation";
        }
        public class InverseParameter : BoolParameter
        {
            public InverseParameter() : base("inverse", false)
            {
            }

            /// <summary>
            /// Inverse left false means inside, so pixels with a class above 0 are selected.
            /// </summary>
            public bool IsInside => !ValueBool;
            public bool IsInverse => ValueBool;
        }
        #endregion
    }
}
