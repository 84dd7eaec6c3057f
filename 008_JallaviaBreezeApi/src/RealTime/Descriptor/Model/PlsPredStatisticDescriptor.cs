/*
 * Reports how far a quantification prediction lies from the sample's reference value, as absolute,
 * relative and percentage error. Init resolves the workflow's own copy of the property factor
 * through the original uid of Factor(0), and throws when no such factor exists. Perform first sets
 * the sample's reference value from the measurement and reads it for that factor. Only then does
 * it run the inherited prediction and compare the two.
 */
using System;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Factors;
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Descriptor.Spatial;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Holder;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Model
{
    public sealed class PlsPredStatisticDescriptor : PlsPredQuantificationDescriptor
    {
        /// <summary>
        /// Hides the inherited Info, so the name "PlsPredStatistics" creates this type rather than
        /// the quantification descriptor.
        /// </summary>
        public new class Info : AbstractDescriptorInfo
        {
            public override AbstractBreezeFunction CreateFunction()
            {
                return new PlsPredStatisticDescriptor(this);
            }

            public override string Name
            {
                get
                {
                    return "PlsPredStatistics";
                }
            }
        }

        public override Analyse.ModelType ModelType
        {
            get { return Analyse.ModelType.Quantification; }
        }

        private Factor workflowFactor;

        public PlsPredStatisticDescriptor(AbstractDescriptorInfo info) : base(info)
        {
            // Drops the single "value" output added by the base constructor, so the three error
            // outputs line up with the array Perform returns.
            Outputs.Clear();
            AddOutput("absoluteError");
            AddOutput("relativeError");
            AddOutput("percentageError");
        }

        public override void Init(RtWorkflow workflow, WorkflowInfo workflowInfo,
            Entry.Tree.FunctionTree.FunctionTreeNode node, RtModuleHolder holder)
        {
            base.Init(workflow, workflowInfo, node, holder);
            workflowFactor = workflow.PropertyFactors.GetByOrigUid(Factor(0).OrigUidOrUid);
            if (workflowFactor == null)
            {
                throw new Exception("Cannot find actual workflow factor");
            }
        }

        public override float[] Perform(DescriptorTreeNode node, Sample sample,
            RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject)
        {
            ReferenceValueCopier.SetClosest(framesAndRefs.Measurement, sample);
            var actual = sample.SampleValues.GetValue(workflowFactor);
            if (actual.HasValue)
            {
                var cal = actual.Value;
                // The inherited Perform takes the non-classification path, so element 0 holds the
                // prediction.
                var predicted = base.Perform(node, sample, framesAndRefs, spatialObject)[0];
                var ae = Math.Abs(predicted - cal);
                // Example: predicted 12 and actual 10 give ae 2, re 0.2 and pe 20; an actual of 0
                // divides by 1 instead, so re equals ae.
                var re = ae / (cal == 0F ? 1F : cal);
                var pe = re * 100;
                return new[] {ae, re, pe};
            }

            // A sample without a reference value reports 0 for all three errors.
            return new float[3];
        }
    }
}
