/*
 * Measures how a parent sample's child samples are spread over the parent's area, as distribution,
 * balance and direction outputs. It plugs a binary value into the shared grid calculation: a pixel
 * counts 1 where any child covers it and 0 elsewhere. The "grid" text parameter, default "3x3", is
 * turned into column and row counts on every Perform call. A parent with no children skips the
 * calculation entirely.
 */
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Spatial
{
    public sealed class ChildDistributionDescriptor : AbstractDescriptor
    {
        public class Info : AbstractDescriptorInfo
        {
            public override AbstractBreezeFunction CreateFunction()
            {
                return new ChildDistributionDescriptor(this);
            }

            public override string Name
            {
                get
                {
                    return "DistributionSummary";
                }
            }
        }

        /// <summary>
        /// One calculator serves every call; Prepare overwrites its fields each time, so Perform
        /// calls on one descriptor share that state.
        /// </summary>
        private readonly ChildBalanceAngleCalculator _calculator = new ChildBalanceAngleCalculator();

        private readonly TextParameter _gridParameter;

        public ChildDistributionDescriptor(AbstractBreezeFunctionInfo info) : base(info)
        {
            AddParameter(_gridParameter = new TextParameter("grid", "3x3"));
            AddOutput("distribution");
            AddOutput("balance");
            AddOutput("direction");
        }

        public override float[] Perform(DescriptorTreeNode node, Sample sample,
            RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject)
        {
            var grid = _gridParameter.GridInt();
            if (sample.ChildList.Count == 0)
            {
                // No children: distribution 1, balance 1 and direction 0 are returned without
                // building the mask.
                return new[] {1f, 1f, 0};
            }

            return _calculator.Calculate(sample, framesAndRefs.Frames, spatialObject, grid,
                DistributionBalanceAngleCalculator.DistType.MaxDist);
        }

        private sealed class ChildBalanceAngleCalculator : DistributionBalanceAngleCalculator
        {
            private bool[][] _subSampleMatrix;
            private RtRectangle _boundingBox;

            internal protected override void Prepare(Sample parentSample, RtFrameStackList frameStackList,
                ISpatialObject spatialObject)
            {
                _boundingBox = spatialObject.BoundingBox;
                // One extra column and row beyond the box size; the mask is indexed [x - box.X][y
                // - box.Y].
                _subSampleMatrix = RectangularArrays.ReturnRectangularBoolArray(_boundingBox.Width + 1,
                    _boundingBox.Height + 1);
                foreach (var childSample in parentSample.ChildList)
                {
                    SetSubSampleMatrix(childSample.SpatialObject, _boundingBox.X, _boundingBox.Y, _subSampleMatrix);
                }
            }

            internal protected override float GetNormalizedValue(int yi, int xi)
            {
                // GridBucket passes the pixel's Y first, so yi is the row and xi the column,
                // despite the base declaration's parameter order.
                if (!_subSampleMatrix[xi - _boundingBox.X][yi - _boundingBox.Y])
                {
                    return 0;
                }

                return 1;
            }

            private static void SetSubSampleMatrix(ISpatialObject objectData, int x, int y, bool[][] subSampleMatrix)
            {
                // Child pixels must lie inside the parent's bounding box, otherwise the index
                // falls outside the mask.
                objectData.ForEveryPixel((px, py) => subSampleMatrix[px - x][py - y] = true);
            }
        }
    }
}
