/*
 * Runs the grid distribution, balance and direction calculation on model predictions. Each pixel's
 * value is the predicted value of the descriptor's factor, clamped to the model's min and max for
 * that factor and scaled to the range 0 to 1. The nested calculator reads CachedAnalyse and
 * CachedFactor through its back-reference to the descriptor during Prepare, so both must be set
 * before Perform. Average is false and the model type is quantification.
 */
using System;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Spatial
{
    public sealed class PlsPredDistributionDescriptor : AbstractModelDescriptor
    {
        public class Info : AbstractDescriptorInfo
        {
            public override AbstractBreezeFunction CreateFunction()
            {
                return new PlsPredDistributionDescriptor(this);
            }

            public override string Name
            {
                get { return "PlsPredDistribution"; }
            }
        }

        /// <summary>
        /// Created once in the constructor and reused by every Perform; Prepare refreshes its
        /// fields on each call.
        /// </summary>
        private PlsPredBalanceAngleCalculator _calculator;

        private readonly TextParameter _gridParameter;


        public override Analyse.ModelType ModelType
        {
            get
            {
                return Analyse.ModelType.Quantification;
            }
        }

        public PlsPredDistributionDescriptor(AbstractDescriptorInfo info) : base(info)
        {
            _calculator = new PlsPredBalanceAngleCalculator(this);
            AddParameter(_gridParameter = new TextParameter("grid", "3x3"));
            AddOutput("distribution");
            AddOutput("balance");
            AddOutput("direction");
        }

        public override bool Average
        {
            get { return false; }
        }

        public override float[] Perform(DescriptorTreeNode node, Sample sample, RtFramesAndRefs framesAndRefs,
            ISpatialObject spatialObject)
        {
            return _calculator.Calculate(sample, framesAndRefs.Frames, spatialObject, _gridParameter.GridInt(),
                DistributionBalanceAngleCalculator.DistType.MaxDist);
        }

        private class PlsPredBalanceAngleCalculator : DistributionBalanceAngleCalculator
        {
            private readonly PlsPredDistributionDescriptor _outerInstance;

            private float _min;
            private float _max;
            private float _invertAbs;
            private RtModelFrame[] _modelFrameList;
            private int _factorIndex;

            public PlsPredBalanceAngleCalculator(PlsPredDistributionDescriptor outerInstance)
            {
                _outerInstance = outerInstance;
            }

            internal protected override void Prepare(Sample parentSample, RtFrameStackList frameStackList,
                ISpatialObject spatialObject)
            {
                var analyse = _outerInstance.CachedAnalyse;
                // The array from the previous call is passed back in and replaced by the returned
                // one.
                _modelFrameList = frameStackList.ModelFrameArray(analyse, _modelFrameList);
                var factor = _outerInstance.CachedFactor;
                _factorIndex = analyse.FactorHolder.GetFactorIndex(factor);
                var pls = analyse.ModelParameters.Model.GetModule("Pls");
                // Min and max come from the "Pls" module's vectors at the factor's index.
                _min = (float) pls.GetVector("min", _factorIndex);
                _max = (float) pls.GetVector("max", _factorIndex);
                var range = _max - _min;
                // When the range is zero the scale falls back to 1, avoiding a division by zero;
                // every value then clamps to min and becomes 0.
                if (range > 0)
                {
                    _invertAbs = 1F / range;
                }
                else
                {
                    _invertAbs = 1F;
                }
            }

            internal protected sealed override float GetNormalizedValue(int yi, int xi)
            {
                // Example: min 2 and max 6 give a scale of 0.25, so a prediction of 5 becomes
                // 0.75, 8 clamps to 1 and 1 clamps to 0. yi selects the model frame and xi the
                // pixel inside it, both as absolute coordinates, while the factor index picks the
                // wavelength slot.
                return ((Math.Min(Math.Max(_modelFrameList[yi][(WavelengthIndex)_factorIndex, (PixelIndex)xi], _min), _max)) - _min) *
                       _invertAbs;
            }
        }
    }
}
