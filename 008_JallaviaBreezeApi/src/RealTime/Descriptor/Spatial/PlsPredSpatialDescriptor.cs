/*
 * Computes average, trimmed minimum, trimmed maximum and standard deviation of one band layer over
 * the pixels of a spatial object. Perform takes the model frames for the cached analysis, finds
 * the layer index for the cached factor, and turns the percent parameter into a trim ratio.
 * CalculateStatistics then reads each pixel twice: once to collect and sort the non-NaN values,
 * and once to sum squared deviations from the mean.
 */
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Frames;
using static Jallavia.Breeze.Api.RealTime.Frames.RtFrameStackList;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Spatial;

/// <summary>
///     Spatial Homogeneity
/// </summary>
public sealed class PlsPredSpatialDescriptor : AbstractModelDescriptor
{
    private readonly NumberParameter _ratioParameter;

    public PlsPredSpatialDescriptor(AbstractDescriptorInfo info) : base(info)
    {
        // Trim percentage taken from each end of the sorted values; the default of 5 becomes a
        // ratio of 0.05 in Perform.
        _ratioParameter = new NumberParameter("ratio", 5);
        AddParameter(_ratioParameter);
        // The four outputs are in the same order as the array returned by CalculateStatistics.
        AddOutput("average");
        AddOutput("min");
        AddOutput("max");
        AddOutput("std");
    }

    public override Analyse.ModelType ModelType => Analyse.ModelType.Quantification;

    public override bool Average => false;

    public override float[] Perform(DescriptorTreeNode node, Sample sample, RtFramesAndRefs framesAndRefs,
        ISpatialObject spatialObject)
    {
        var frames = framesAndRefs.Frames.ModelFrames(CachedAnalyse!);
        var index = frames[0].BandNames.GetBandLayer(CachedAnalyse!, CachedFactor!);
        // When the band names give no layer, the index falls back to the number of category
        // factors plus the factor's position in the factor holder.
        if (index < 0) index = CachedAnalyse!.CategoryFactors.Count + CachedAnalyse.FactorHolder.GetFactorIndex(CachedFactor);
        // Clamping to 0.49 keeps the trim index below half the count, so the minimum is never
        // taken above the maximum.
        var ratio = double.Clamp(_ratioParameter.GetValue() / 100, 0, 0.49);
        return CalculateStatistics(spatialObject, frames, index, ratio);
    }

    public static float[] CalculateStatistics(ISpatialObject spatialObject, RtFrameStackList.RealtimeFrameList frames,
        int index, double ratio = 0.05)
    {
        var values = new float[spatialObject.Width * spatialObject.Height];
        double sum = 0;
        var count = 0;
        spatialObject.ForEveryPixel((x, y) =>
        {
            // Each frame is one image row, selected by y, and is indexed by layer and then column.
            var v = frames[y][index, x];
            if (float.IsNaN(v)) return;
            sum += v;
            values[count++] = v;
        });
        // Only the first count slots are filled, because NaN pixels are skipped, so only that part
        // is sorted.
        Array.Sort(values, 0, count);
        float min = 0;
        float max = 0;
        float sumsq = 0;
        var average = (float)sum;
        if (count > 0)
        {
            // Example: 200 values with ratio 0.05 give upperIndex 10, so min is values[10] and max
            // is values[189], which drops 10 values at each end.
            var upperIndex = (int)(count * ratio);
            min = values[upperIndex];
            // Math.Max keeps max from falling below min when the count is small, for example count
            // 1 gives index 0 for both.
            max = values[Math.Max(upperIndex, count - upperIndex - 1)];
            average = (float)(sum / count);
            spatialObject.ForEveryPixel((x, y) =>
            {
                var v = frames[y][index, x];
                if (float.IsNaN(v)) return;
                sumsq += MathF.Pow(v - average, 2);
            });
            // Divides by count minus one, which makes this the sample variance.
            sumsq /= count - 1;
        }

        // With no valid pixels, sumsq stays 0, so every returned value is 0.
        var sdev = MathF.Sqrt(sumsq);

        return [average, min, max, sdev];
    }

    public new class Info : AbstractDescriptorInfo
    {
        public override AbstractBreezeFunction CreateFunction()
        {
            return new PlsPredSpatialDescriptor(this);
        }

        public override string Name => "PlsPredSpatial";
    }
}
