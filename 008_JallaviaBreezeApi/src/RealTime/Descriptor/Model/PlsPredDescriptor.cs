/*
 * Runs a prediction model held in a module holder on a sample's profile and returns the predicted
 * value for the descriptor's factor. Init must run before Perform, because Init builds ModelHolder
 * from CachedAnalyse, the function-tree node and the workflow's holder. Perform turns the sample's
 * profile into a frame over BandNames and applies the model. It then copies either a whole factor
 * column or a single value into the inherited Result array. CleanUp releases the holder and clears
 * it.
 */
using System.Collections.Generic;
using System.Linq;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Factors;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Holder;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Model
{
    public abstract class PlsPredDescriptor : AbstractModelDescriptor, RtOptimizer.IModelHolderDescriptor
    {
        /// <summary>
        /// Defaults to true, and HasThumbnail returns this value, so a subclass that overrides it
        /// also switches thumbnails on or off.
        /// </summary>
        public override bool CalculatePixel { get; } = true;

        protected PlsPredDescriptor(AbstractDescriptorInfo info) : base(info)
        {
            AddOutput("value");
        }

        public RtModuleHolder ModelHolder { get; set; }

        public override Factor Factor(int index)
        {
            // Index 1 maps to the analysis' first property factor, or null when it has none; every
            // other index is resolved by the base class.
            if (index == 1)
            {
                return Analyse.PropertyFactors.FirstOrDefault();
            }

            return base.Factor(index);
        }

        public override void Init(RtWorkflow workflow, WorkflowInfo workflowInfo,
            Entry.Tree.FunctionTree.FunctionTreeNode node, RtModuleHolder holder)
        {
            base.Init(workflow, workflowInfo, node, holder);
            // The holder passed in must be an RtModelModuleHolder, otherwise the cast throws
            // InvalidCastException.
            ModelHolder = RtWorkflowHelper.CreateModelModuleHolderObject(CachedAnalyse, node, (RtModelModuleHolder)holder);
        }

        public override void AddObjectModes(ISet<ObjectMode> modes, int index)
        {
            // Only the Averages mode is added, whatever index is asked for.
            modes.Add(ObjectMode.Averages);
        }

        public override float[] Perform(DescriptorTreeNode node, Sample sample, RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject)
        {
            var newFrame = sample.SamplePath.CreateRtFrameFromProfile(BandNames);
            var matrix = ModelHolder.ApplyAndReturnOutsideOfHolderHierarchy(newFrame);
            var factorIndex = CachedAnalyse.FactorHolder.GetFactorIndex(CachedFactor);
            // The classification subclass copies the factor's column for every matrix row into
            // Result, which must hold at least matrix.Rows entries; every other subclass reads a
            // single element by factor index into Result[0].
            if (this is PlsPredClassificationDescriptor)
            {
                for (var matrixIndex = 0; matrixIndex < matrix.Rows; matrixIndex++)
                {
                    Result[matrixIndex] = matrix[matrixIndex, factorIndex];
                }
            }
            else
            {
                Result[0] = matrix[factorIndex];
            }

            return Result;
        }

        public override bool HasThumbnail(int index)
        {
            return CalculatePixel;
        }

        public override void CleanUp()
        {
            base.CleanUp();
            // The null-conditional call lets CleanUp run before Init or twice in a row.
            ModelHolder?.CleanUp();
            ModelHolder = null;
        }
    }
}
