/*
 * Quantification variant of the model descriptor, created under the name "PlsPred". It adds a
 * "pixel" switch that replaces the fixed CalculatePixel value, and a "smooth" text parameter that
 * defaults to empty.
 */
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Holder;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Model
{
    public class PlsPredQuantificationDescriptor : PlsPredDescriptor
    {
        public class Info : AbstractDescriptorInfo
        {
            public override AbstractBreezeFunction CreateFunction()
            {
                return new PlsPredQuantificationDescriptor(this);
            }

            public override string Name
            {
                get
                {
                    return "PlsPred";
                }
            }
        }

        private readonly BoolParameter _calcPixelParameter;

        /// <summary>
        /// Read from the parameter on every access, so changing "pixel" also changes what the
        /// inherited HasThumbnail reports, without another Init.
        /// </summary>
        public override bool CalculatePixel
        {
            get { return _calcPixelParameter.ValueBool; }
        }

        public PlsPredQuantificationDescriptor(AbstractDescriptorInfo info) : base(info)
        {
            AddParameter(_calcPixelParameter = new BoolParameter("pixel", true));
            // The "smooth" parameter is only registered here; no reference to it is kept.
            AddParameter(new TextParameter("smooth", ""));
        }

        public override Analyse.ModelType ModelType
        {
            get { return Analyse.ModelType.Quantification; }
        }
    }
}
