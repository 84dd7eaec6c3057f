/*
 * Sets up the shared radiance/reflectance holder base for radiance output. It passes every
 * constructor argument, plus the name "Radiance", to AbstractRadRefModuleHolder, reports Radiance
 * as its conversion level and supplies a RadianceRtModule as the per-block module.
 */
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Module;
using Jallavia.Breeze.Api.Util.References;
using static Jallavia.Breeze.Api.Util.Type.IntegrationTime;
using BandCount = Jallavia.Breeze.Api.Util.Type.BandCount;
using BandNames = Jallavia.Breeze.Api.Util.Type.BandNames;
using LineWidth = Jallavia.Breeze.Api.Util.Type.LineWidth;
using MaxSignal = Jallavia.Breeze.Api.Util.Type.MaxSignal;

namespace Jallavia.Breeze.Api.RealTime.Holder
{
    public sealed class RtRadianceModuleHolder : AbstractRadRefModuleHolder
    {
        public RtRadianceModuleHolder(BandCount frameRows, LineWidth frameColumns, BandNames bandNames, MaxSignal maxSignal,
                                      WorkflowInfo workflowInfo, ReferenceHandler referenceHandler, int chunks, int blocks,
                                      bool keepFramesInPool, RtWorkflow workflow, IntegrationTimes integrationTimes,
                                      SaturationRtModule saturatedRtModule, bool checkMaxValue = true)
            : base(frameRows, frameColumns, bandNames, maxSignal, workflowInfo, referenceHandler, chunks, blocks, keepFramesInPool,
                   workflow, integrationTimes, saturatedRtModule, checkMaxValue, "Radiance")
        {
        }

        /// <summary>
        /// The base holder asks for this conversion level; it is fixed at Radiance for this holder.
        /// </summary>
        protected override RtWorkflow.ReferenceConvertTo ConvertTo()
        {
            return RtWorkflow.ReferenceConvertTo.Radiance;
        }

        protected override AbstractRadRefRtModule CreateRtModule(ValueCorrectionPixels valueCorrectionPixels, IntegrationTimes integrationTimes,
                                                                 bool checkMaxValue, int baseLineOffset, RtWorkflow.ReferenceConvertTo convertTo)
        {
            // Only the value-correction pixels and integration times reach the radiance module;
            // the max-value check, baseline offset and conversion level given here are not passed
            // on.
            return new RadianceRtModule(valueCorrectionPixels, integrationTimes);
        }
    }
}
