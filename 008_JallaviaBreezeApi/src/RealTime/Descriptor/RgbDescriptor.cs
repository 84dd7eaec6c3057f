/*
 * Writes a packed three-byte colour into the analyse's own model frame for each pixel of the
 * spatial object, built from three channel values taken from other analyses' model frames. Init
 * parses the channel spec from the analyse's model parameters, and Perform does nothing unless
 * that spec asks for PostApply. Perform walks the pixels twice through ForEachPixelWithRowValues.
 * The first pass gathers each channel's usable values so ResolveBounds can fix a range per
 * channel. The second pass maps each value into that range as a byte and stores the packed colour.
 * The numeric return is always a single zero.
 */
using System.Buffers;
using Jallavia.Breeze.Api.Entry.Analyses;
using static Jallavia.Breeze.Api.Entry.Analyses.Analyse;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Holder;
using Jallavia.Breeze.Api.RealTime.Holder.Method;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Image;
using Jallavia.Breeze.Api.Util.Raw;

namespace Jallavia.Breeze.Api.RealTime.Descriptor;

public class RgbDescriptor : AbstractDescriptor
{
    /// <summary>
    /// Restricted to Quantification analyses; its analyse is also the target frame that Perform
    /// writes colours into.
    /// </summary>
    private readonly AnalyseParameter _analyseParameter;
    /// <summary>
    /// Filled only by Init, and only when an analyse is set; Perform reads it without checking.
    /// </summary>
    private RtPseudoRgbQuantificationModuleHolder.RgbSpec _rgbSpec;

    public RgbDescriptor(AbstractDescriptorInfo info) : base(info)
    {
       AddParameter(_analyseParameter =
            new AnalyseParameter("analyse", 
                [Analyse.ModelType.Quantification]));
       AddOutput("value");
    }

    public override Analyse? Analyse => _analyseParameter.TryGetAnalyse;

    public override void Init(RtWorkflow workflow, WorkflowInfo workflowInfo, FunctionTreeNode node,
        RtModuleHolder holder)
    {
        base.Init(workflow, workflowInfo, node, holder);
        if (Analyse != null)
        {
            // Parsed once per Init, so Perform reuses the same channel list and bounds defaults on
            // every call.
            _rgbSpec = RtPseudoRgbQuantificationModuleHolder.ParseRgbSpec(Analyse.ModelParameters);
        }
    }

    public override float[] Perform(DescriptorTreeNode node, Sample sample, RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject)
    {
        // Without PostApply no frame is touched, and only the placeholder result comes back.
        if (!_rgbSpec.PostApply)
        {
            return [0f];
        }

        RtFrameStackList rtFrameStackList = framesAndRefs.Frames;
        Analyse analyse = Analyse;
        RtPseudoRgbQuantificationModuleHolder.ChannelSpec[] specs = _rgbSpec.Specs;
        // Indexes 0 to 2 assume the spec holds at least three channels.
        RtPseudoRgbQuantificationModuleHolder.ChannelSpec spec1 = specs[0];
        RtPseudoRgbQuantificationModuleHolder.ChannelSpec spec2 = specs[1];
        RtPseudoRgbQuantificationModuleHolder.ChannelSpec spec3 = specs[2];

        var n = spatialObject.PixelCount;
        // Rented arrays may be longer than n, so c1 to c3 track how much of each is filled; each
        // pixel adds at most one value per channel.
        float[] buf1 = ArrayPool<float>.Shared.Rent(n);
        float[] buf2 = ArrayPool<float>.Shared.Rent(n);
        float[] buf3 = ArrayPool<float>.Shared.Rent(n);
        try
        {
            int c1 = 0, c2 = 0, c3 = 0;
            ForEachPixelWithRowValues(spatialObject, rtFrameStackList, analyse, specs, (_, v1, v2, v3, _) =>
            {
                // Zero and NaN values are skipped so that empty pixels do not drag the quantile
                // bounds.
                if (v1 != 0 && !float.IsNaN(v1))
                    buf1[c1++] = v1;
                if (v2 != 0 && !float.IsNaN(v2))
                    buf2[c2++] = v2;
                if (v3 != 0 && !float.IsNaN(v3))
                    buf3[c3++] = v3;
            });
            
            (float min1, float max1) = ResolveBounds(buf1, c1, spec1);
            (float min2, float max2) = ResolveBounds(buf2, c2, spec2);
            (float min3, float max3) = ResolveBounds(buf3, c3, spec3);
            
            // The packer maps each channel's value into its own min and max range to produce a
            // byte.
            var packer = new RtPseudoRgbQuantificationModuleHolder.TriplePacker(min1, max1, min2, max2, min3, max3);
            ForEachPixelWithRowValues(spatialObject, rtFrameStackList, analyse, specs, (x, v1, v2, v3, row) =>
            {
                byte b1 = packer.MapToByte1(v1);
                byte b2 = packer.MapToByte2(v2);
                byte b3 = packer.MapToByte3(v3);
                // The packed colour goes into the first wavelength of the analyse's own frame for
                // this row and column.
                row.AF[WavelengthIndex.FirstIndex, new PixelIndex(x)] = BreezeColor.Pack(b1, b2, b3);
            });
        }
        finally
        {
            // Buffers are returned uncleared, and they are returned even if a pass throws.
            ArrayPool<float>.Shared.Return(buf1, false);
            ArrayPool<float>.Shared.Return(buf2, false);
            ArrayPool<float>.Shared.Return(buf3, false);
        }

        return [0f];
    }
    
    /// <summary>
    /// Uses the 2.5% quantile range of the gathered values when one is found. With exactly one
    /// value v the range is (v, v). Otherwise, for example when count is 0, it falls back to the
    /// spec's configured Min and Max.
    /// </summary>
    private static (float min, float max) ResolveBounds(float[] buf, int count, RtPseudoRgbQuantificationModuleHolder.ChannelSpec spec)
    {
        MinMax uniqueMinMax = MinMax.QuantileMinMax(buf, count, 0.025);
        if (
            uniqueMinMax != null &&
            uniqueMinMax.Min != null &&
            uniqueMinMax.Max != null
        )
        {
            return (uniqueMinMax.Min.Value, uniqueMinMax.Max.Value);
        }
        if (count == 1)
        {
            return (buf[0], buf[0]);
        }
        return (spec.Min, spec.Max);
    }

    /// <summary>
    /// No output index reports a result; the work of this descriptor is the frame it writes.
    /// </summary>
    public override bool HasResult(int index)
    {
        return false;
    }

    public class Info : AbstractDescriptorInfo
    {
        public override string Name => "Rgb";

        public override AbstractBreezeFunction CreateFunction()
        {
            return new RgbDescriptor(this);
        }
    }
    
    /// <summary>
    /// Holds the frames of one row: the three channel sources and the target frame AF, keyed by Y.
    /// </summary>
    public readonly record struct RowFrames(
        int Y,
        RtModelFrame M1,
        RtModelFrame M2,
        RtModelFrame M3,
        RtModelFrame AF);
    
    private static void ForEachPixelWithRowValues(
        ISpatialObject   spatialObject,
        RtFrameStackList frames,
        Analyse          analyse,
        RtPseudoRgbQuantificationModuleHolder.ChannelSpec[] specs,
        Action<int, float, float, float, RowFrames> perPixel)     // (x, v1, v2, v3, row)
    {
        RtPseudoRgbQuantificationModuleHolder.ChannelSpec spec1 = specs[0];
        RtPseudoRgbQuantificationModuleHolder.ChannelSpec spec2 = specs[1];
        RtPseudoRgbQuantificationModuleHolder.ChannelSpec spec3 = specs[2];
        // Y of -1 matches no real row, so the first pixel always loads frames.
        RowFrames row = new RowFrames(-1, null!, null!, null!, null!);
        spatialObject.ForEveryPixel((x, y) =>
        {
            // Frames are fetched again only when y changes, so pixels of the same row that arrive
            // together share one lookup.
            if (y != row.Y)
            {
                RtFrameStack f = frames[y];
                row = new RowFrames(y,
                    f.ModelFrame(spec1.Analyse, true),
                    f.ModelFrame(spec2.Analyse, true),
                    f.ModelFrame(spec3.Analyse, true),
                    f.ModelFrame(analyse, true));
            }
            // Each channel reads its own wavelength index, given by its spec, at column x.
            float v1 = row.M1[new WavelengthIndex(spec1.Index), new PixelIndex(x)];
            float v2 = row.M2[new WavelengthIndex(spec2.Index), new PixelIndex(x)];
            float v3 = row.M3[new WavelengthIndex(spec3.Index), new PixelIndex(x)];
            perPixel(x, v1, v2, v3, row);
        });
    }
}
