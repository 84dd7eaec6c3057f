/*
 * Sets up the shared radiance/reflectance holder base for reflectance output. It forwards all
 * constructor arguments with the name "Reflectance", reports Reflectance as its conversion level
 * and builds a ReflectanceRtModule as the per-block module.
 */
using System;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Module;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.References;
using static Jallavia.Breeze.Api.Util.Type.IntegrationTime;
using BandCount = Jallavia.Breeze.Api.Util.Type.BandCount;
using BandNames = Jallavia.Breeze.Api.Util.Type.BandNames;
using LineWidth = Jallavia.Breeze.Api.Util.Type.LineWidth;
using MaxSignal = Jallavia.Breeze.Api.Util.Type.MaxSignal;

namespace Jallavia.Breeze.Api.RealTime.Holder
{
    public sealed class RtReflectanceModuleHolder : AbstractRadRefModuleHolder
    {
        public RtReflectanceModuleHolder(BandCount frameRows, LineWidth frameColumns, BandNames bandNames, MaxSignal maxSignal,
                                         WorkflowInfo workflowInfo, ReferenceHandler referenceHandler, int chunks, int blocks,
                                         bool keepFramesInPool, RtWorkflow workflow, IntegrationTimes integrationTimes,
                                         SaturationRtModule saturatedRtModule, bool checkMaxValue = true)
            : base(frameRows, frameColumns, bandNames, maxSignal, workflowInfo, referenceHandler, chunks, blocks, keepFramesInPool,
                   workflow, integrationTimes, saturatedRtModule, checkMaxValue, "Reflectance")
        {
        }

        /// <summary>
        /// The base holder uses this as the conversion level this holder produces; here it is
        /// always Reflectance.
        /// </summary>
        protected override RtWorkflow.ReferenceConvertTo ConvertTo()
        {
            return RtWorkflow.ReferenceConvertTo.Reflectance;
        }

        protected override AbstractRadRefRtModule CreateRtModule(ValueCorrectionPixels valueCorrectionPixels, IntegrationTimes integrationTimes,
                                                                 bool checkMaxValue, int baseLineOffset, RtWorkflow.ReferenceConvertTo convertTo)
        {
            // Unlike the radiance holder, this passes on the baseline offset, the max-value check
            // flag and the conversion level, as well as the value-correction pixels and
            // integration times.
            return new ReflectanceRtModule(valueCorrectionPixels, integrationTimes, baseLineOffset, checkMaxValue, convertTo);
        }
    }
}
