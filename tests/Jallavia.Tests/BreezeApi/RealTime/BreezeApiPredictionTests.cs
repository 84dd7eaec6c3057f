/*
 * Runs workflow files end to end through BreezeApi on synthetic frames and checks the
 * prediction-object JSON. Each test writes a workflow into its temporary folder and loads it
 * through WorkflowFrames.Load, which returns the api with the lists that collect emitted JSON and
 * errors. It then sets references with WorkflowFrames.SetReferences, feeds one frame per line to
 * PredictFrame, and calls StopAndWaitUntilFinished before reading those lists. References must be
 * set before the first prediction, as the test without them shows.
 */
using System.Text.Json;
using Jallavia.Breeze.Api;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.Frames;
using Xunit;

namespace Jallavia.Tests.BreezeApi.RealTime;

/// <summary>
/// The library's main job: a workflow file (raw -> reflectance -> FramesSegmentation -> Object
/// descriptor) loaded through BreezeApi, references from raw files, frames predicted, objects
/// evaluated on the worker and turned into prediction-object JSON.
/// </summary>
// Loading a workflow points the process-wide MasterCache at it, so tests that load workflows
// run one after the other.
[Collection("BreezeWorkflow")]
public class BreezeApiPredictionTests : IDisposable
{
    private const int Width = 16;
    private const int Bands = 4;
    private const short Sample = 600; // reflectance (600 - 100) / (1100 - 100) = 0.5

    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own folder, and Dispose
    /// deletes it together with the workflow and reference files written there.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("apib-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// With frames 10, gap 2 and overlap 0, the blocks take 10 lines and skip 2. The two Object
    /// descriptors give each block's start and its end (index 1) as numbers.
    /// </summary>
    private const string Workflow = """
        <breezeapi name="Minimal" id="wf-min-1" sourceversion="1.0.0">
          <settings>
            <maxlines>10000</maxlines>
            <minPixels>1</minPixels>
            <referenceConvertTo maxSaturatedBand="0">Reflectance</referenceConvertTo>
          </settings>
          <graph type="evaluation">
            <function type="None">
              <function type="FramesSegmentation" id="seg1">
                <param name="frames">10</param>
                <param name="gap">2</param>
                <param name="overlap">0</param>
                <param name="reqsamples">false</param>
                <function type="Object" id="start" alias="Start"/>
                <function type="Object" id="end" alias="End" index="1"/>
              </function>
            </function>
          </graph>
        </breezeapi>
        """;

    /// <summary>
    /// A frame with the same raw value at every band and pixel.
    /// </summary>
    private static ShortFrame Frame(short value, long frameNumber) => Frame(frameNumber, (_, _) => value);

    private static ShortFrame Frame(long frameNumber, Func<int, int, short> valueOfBandAndPixel) =>
        WorkflowFrames.Frame(Bands, Width, frameNumber, valueOfBandAndPixel);

    /// <summary>
    /// global:: is needed because inside this namespace the name BreezeApi resolves to the
    /// Jallavia.Tests.BreezeApi namespace. Each call overwrites workflow.xml in the test's folder.
    /// </summary>
    private (global::Jallavia.Breeze.Api.BreezeApi api, List<string> json, List<Exception> errors) Load(string workflow = Workflow)
    {
        var path = Path.Combine(_folder, "workflow.xml");
        File.WriteAllText(path, workflow);
        return WorkflowFrames.Load(path, Bands, Width);
    }

    [Fact]
    public void PredictsObjectsWithLinesAndDescriptors()
    {
        var (api, json, errors) = Load();
        WorkflowFrames.SetReferences(api, _folder, Bands, Width);

        for (var n = 0; n < 36; n++)
        {
            // Lines 0-9, 12-21 and 24-33 are sample lines of FramesSegmentation (frames 10, gap 2).
            var stack = api.PredictFrame(Frame(Sample, n));
            // Frame 3 lies inside the first block, and one of its reflectance values is checked
            // against the 0.5 worked out for the constant.
            if (n == 3)
                Assert.Equal(0.5f, stack.ReflectanceFrame[2, 5], 3);
        }
        api.StopAndWaitUntilFinished();

        Assert.Empty(errors);
        var objects = json.Select(j => JsonDocument.Parse(j).RootElement).ToList();
        Assert.Equal(3, objects.Count);
        Assert.Equal([0L, 12L, 24L], objects.Select(o => o.GetProperty("StartLine").GetInt64()));
        // EndLine is one past a block's last line: 9 + 1 = 10, 21 + 1 = 22, 33 + 1 = 34.
        Assert.Equal([10L, 22L, 34L], objects.Select(o => o.GetProperty("EndLine").GetInt64()));
        // Descriptors in node order: Start (Object output 0) and End (output 1).
        Assert.Equal([0f, 10f], objects[0].GetProperty("Descriptors").EnumerateArray().Select(e => e.GetSingle()));
        // The Start and End descriptors carry the same numbers as StartLine and EndLine: 0 and 10,
        // then 12 and 22.
        Assert.Equal([12f, 22f], objects[1].GetProperty("Descriptors").EnumerateArray().Select(e => e.GetSingle()));
    }

    [Fact]
    public void PredictingWithoutReferencesFails()
    {
        var (api, _, _) = Load();
        // Without SetReferences, the first PredictFrame throws.
        var e = Assert.ThrowsAny<Exception>(() => api.PredictFrame(Frame(Sample, 0)));
        // The coded exception is accepted whether it is thrown directly or wrapped as the inner
        // exception.
        var coded = e as CodedException ?? e.InnerException as CodedException;
        Assert.NotNull(coded);
        Assert.Equal(CodedMessage.MissingReferences.Code, coded.CodedMessage.Code);
        api.StopAndWaitUntilFinished();
    }

    /// <summary>
    /// The $ makes this an interpolated raw string, so WorkflowFrames.PlsAnalyse is inserted as the
    /// analyse block that the pls descriptor names. &amp;gt; is the XML escape for &gt; in the
    /// expression.
    /// </summary>
    private const string IntensityWorkflow = $"""
        <breezeapi name="Intensity" id="wf-int-1" sourceversion="1.0.0">
          <settings><referenceConvertTo maxSaturatedBand="0">Reflectance</referenceConvertTo></settings>
          <graph type="evaluation">
            <function type="None">
              <function type="IntensitySegmentation" id="seg1">
                <param name="expression">B1 &gt; 0.5</param>
                <param name="minarea">4</param>
                <function type="Spatial" id="area"><param name="siunit">false</param></function>
                <function type="Spatial" id="width" index="2"><param name="siunit">false</param></function>
                <function type="Function" id="b2"><param name="expression">B2</param></function>
                <function type="PlsPred" id="pls"><param name="analyse">pls1</param></function>
              </function>
            </function>
          </graph>
          {WorkflowFrames.PlsAnalyse}
        </breezeapi>
        """;

    /// <summary>
    /// Segmentation, descriptor and model families: IntensitySegmentation finds the areas where its
    /// expression holds (on reflectance), Spatial measures them, Function averages a band and a
    /// PLS model from the file (Bprim = [1, 2, 0, 0]) predicts B1 + 2 B2 from the object's average.
    /// </summary>
    [Fact]
    public void IntensitySegmentationFindsObjectsWithSizeAndBandAverage()
    {
        var (api, json, errors) = Load(IntensityWorkflow);
        WorkflowFrames.SetReferences(api, _folder, Bands, Width);

        // Background reflectance 0.1; object A: columns 2-4, lines 2-5, reflectance 0.8; object B:
        // columns 9-12, lines 3-4, band 1 at 0.8 and band 2 at 0.6.
        for (var n = 0; n < 10; n++)
        {
            // The lambda gets its own copy of the loop counter, because all iterations of a for
            // loop share one n.
            var line = n;
            // The band index b is 0-based, while B1 and B2 in the expressions are 1-based, so b ==
            // 1 is B2. Object B therefore has B1 at 0.8 and B2 at 0.6.
            api.PredictFrame(Frame(n, (b, p) =>
                p is >= 2 and <= 4 && line is >= 2 and <= 5 ? WorkflowFrames.Value(0.8)
                : p is >= 9 and <= 12 && line is >= 3 and <= 4 ? WorkflowFrames.Value(b == 1 ? 0.6 : 0.8)
                : WorkflowFrames.Value(0.1)));
        }
        api.StopAndWaitUntilFinished();

        Assert.Empty(errors);
        var objects = json.Select(j => JsonDocument.Parse(j).RootElement).ToList();
        // Both objects pass B1 > 0.5 with at least 4 pixels, while the background at 0.1 stays
        // out.
        Assert.Equal(2, objects.Count);
        var descriptors = objects.Select(o => o.GetProperty("Descriptors").EnumerateArray().Select(e => e.GetSingle()).ToArray()).ToList();
        Assert.Equal([12f, 3f], descriptors[0][..2]);
        Assert.Equal(0.8f, descriptors[0][2], 3);
        // B spans 4 columns by 2 lines, giving area 8 and width 4.
        Assert.Equal([8f, 4f], descriptors[1][..2]);
        Assert.Equal(0.6f, descriptors[1][2], 3);
        // With Bprim [1, 2, 0, 0], the PLS value is B1 + 2 B2: 0.8 + 2 * 0.8 = 2.4 for A and 0.8 +
        // 2 * 0.6 = 2.0 for B.
        Assert.Equal(2.4f, descriptors[0][3], 3);
        Assert.Equal(2.0f, descriptors[1][3], 3);
    }

    /// <summary>
    /// CountSamples counts the object's samples, and Spatial, given its unit by name through
    /// sitype, reports the area in that unit.
    /// </summary>
    private const string SummaryWorkflow = """
        <breezeapi name="Summary" id="wf-sum-1" sourceversion="1.0.0">
          <settings><referenceConvertTo maxSaturatedBand="0">Reflectance</referenceConvertTo></settings>
          <graph type="evaluation">
            <function type="None">
              <function type="IntensitySegmentation" id="seg1">
                <param name="expression">B1 &gt; 0.5</param>
                <param name="minarea">4</param>
                <function type="CountSamples" id="count"/>
                <function type="Spatial" id="area"><param name="sitype">centimeter</param></function>
              </function>
            </function>
          </graph>
        </breezeapi>
        """;

    /// <summary>
    /// An object without sub-objects counts as one sample, and the spelled-out unit "centimeter"
    /// scales like "cm" (one pixel of 1 mm gives 0.01 cm²).
    /// </summary>
    [Fact]
    public void ObjectCountsAsOneSampleAndSpatialTakesCentimeter()
    {
        var (api, json, errors) = Load(SummaryWorkflow);
        WorkflowFrames.SetReferences(api, _folder, Bands, Width);

        // One object: columns 2-4, lines 2-5 (12 pixels).
        for (var n = 0; n < 8; n++)
        {
            var line = n;
            api.PredictFrame(Frame(n, (_, p) => WorkflowFrames.Value(p is >= 2 and <= 4 && line is >= 2 and <= 5 ? 0.8 : 0.1)));
        }
        api.StopAndWaitUntilFinished();

        Assert.Empty(errors);
        // Assert.Single both checks that exactly one object was emitted and returns its JSON.
        var descriptors = JsonDocument.Parse(Assert.Single(json)).RootElement.GetProperty("Descriptors").EnumerateArray().Select(e => e.GetSingle()).ToArray();
        Assert.Equal(1f, descriptors[0]);
        // 12 pixels of 0.01 cm² each give 0.12.
        Assert.Equal(0.12f, descriptors[1], 3);
    }

    /// <summary>
    /// A FramesSegmentation block of 10 lines cut again into blocks that start every 3 lines: each
    /// takes its 3 frames and 2 overlap lines from the next, as far as the area reaches.
    /// </summary>
    [Fact]
    public void FramesSegmentationBlocksTakeTheirOverlapLines()
    {
        // The inner FramesSegmentation (frames 3, gap 0, overlap 2) runs inside each outer block
        // of 10 lines.
        var path = Path.Combine(_folder, "overlap.xml");
        File.WriteAllText(path, """
            <breezeapi name="Overlap" id="wf-ovl-1" sourceversion="1.0.0">
              <settings><referenceConvertTo maxSaturatedBand="0">Reflectance</referenceConvertTo></settings>
              <graph type="evaluation"><function type="None">
                <function type="FramesSegmentation" id="seg1"><param name="frames">10</param><param name="gap">2</param>
                  <function type="FramesSegmentation" id="seg2">
                    <param name="frames">3</param><param name="gap">0</param><param name="overlap">2</param>
                    <function type="Object" id="start" alias="Start"/>
                    <function type="Object" id="end" alias="End" index="1"/>
                  </function>
                </function>
              </function></graph>
            </breezeapi>
            """);
        // The selector passed to Load picks the children of each object, and the test expects one
        // JSON entry per inner block rather than per outer block.
        var (api, json, errors) = WorkflowFrames.Load(path, Bands, Width, e => e.RootSample.ChildList.SelectMany(o => o.ChildList));
        WorkflowFrames.SetReferences(api, _folder, Bands, Width);

        for (var n = 0; n < 12; n++)
            api.PredictFrame(Frame(Sample, n));
        api.StopAndWaitUntilFinished();

        Assert.Empty(errors);
        var blocks = json.Select(j => JsonDocument.Parse(j).RootElement.GetProperty("Descriptors").EnumerateArray().Select(e => e.GetSingle()).ToArray());
        // Inner blocks start at 0, 3, 6 and 9 and end at start + 3 + 2, cut at the outer block's
        // end of 10: 0 to 5, 3 to 8, 6 to 11 cut to 10, and 9 to 14 cut to 10.
        Assert.Equal([[0f, 5f], [3f, 8f], [6f, 10f], [9f, 10f]], blocks);
    }

    /// <summary>
    /// References convert to absorbance, and blocks of 6 lines, with no gap parameter, get a plain
    /// B4 descriptor and B1 after the SNV transformation.
    /// </summary>
    private const string ModuleWorkflow = """
        <breezeapi name="Modules" id="wf-mod-1" sourceversion="1.0.0">
          <settings><referenceConvertTo maxSaturatedBand="0">Absorbance</referenceConvertTo></settings>
          <graph type="evaluation">
            <function type="None">
              <function type="FramesSegmentation" id="seg1">
                <param name="frames">6</param>
                <function type="Function" id="b4"><param name="expression">B4</param></function>
                <function type="Function" id="snv"><param name="expression">B1</param><param name="transformations">SNV</param></function>
              </function>
            </function>
          </graph>
        </breezeapi>
        """;

    /// <summary>
    /// Module family: references convert to absorbance (-log10 of reflectance), and a Function
    /// descriptor with the SNV transformation standardises the object's average spectrum.
    /// </summary>
    [Fact]
    public void AbsorbanceAndSnvModulesGiveKnownNumbers()
    {
        var (api, json, errors) = Load(ModuleWorkflow);
        WorkflowFrames.SetReferences(api, _folder, Bands, Width);

        // Each reflectance halves the one before, so the absorbances are evenly spaced by log10 2:
        // about 0.097, 0.398, 0.699 and 1.
        double[] reflectance = [0.8, 0.4, 0.2, 0.1];
        var absorbance = reflectance.Select(r => -Math.Log10(r)).ToArray();
        for (var n = 0; n < 8; n++)
        {
            // Every pixel of a band gets the same value, so any pixel shows the band's absorbance.
            var stack = api.PredictFrame(Frame(n, (b, _) => WorkflowFrames.Value(reflectance[b])));
            if (n == 2)
                Assert.Equal((float)absorbance[1], stack.AbsorbanceFrame[1, 7], 3);
        }
        api.StopAndWaitUntilFinished();

        Assert.Empty(errors);
        // Only the first object's descriptors are checked.
        var descriptors = JsonDocument.Parse(json.First()).RootElement.GetProperty("Descriptors").EnumerateArray().Select(e => e.GetSingle()).ToArray();
        var mean = absorbance.Average();
        // The expected value uses the sample standard deviation, with n - 1 = 3 in the
        // denominator: about 0.389 around a mean of about 0.548.
        var std = Math.Sqrt(absorbance.Sum(a => (a - mean) * (a - mean)) / (absorbance.Length - 1));
        // B4's reflectance of 0.1 gives an absorbance of -log10 0.1 = 1.
        Assert.Equal(1f, descriptors[0], 3);
        // B1 after SNV: (0.097 - 0.548) / 0.389, about -1.16.
        Assert.Equal((float)((absorbance[0] - mean) / std), descriptors[1], 3);
    }

    /// <summary>
    /// With parallelMeasurementSegmentation each object is its own measurement as soon as it ends,
    /// even while another object that started earlier is still open.
    /// </summary>
    [Fact]
    public void ParallelIdentificationReportsEachObjectWhenItEnds()
    {
        // Replace adds the setting as the first child of settings and leaves the rest of
        // IntensityWorkflow as it is.
        var workflow = IntensityWorkflow
            .Replace("<settings>", "<settings><parallelMeasurementSegmentation>true</parallelMeasurementSegmentation>");
        var (api, json, errors) = Load(workflow);
        WorkflowFrames.SetReferences(api, _folder, Bands, Width);

        // A: columns 1-3, lines 1-6; B: columns 8-10, lines 3-4 (ends first).
        for (var n = 0; n < 10; n++)
        {
            var line = n;
            api.PredictFrame(Frame(n, (_, p) =>
                p is >= 1 and <= 3 && line is >= 1 and <= 6 || p is >= 8 and <= 10 && line is >= 3 and <= 4 ? WorkflowFrames.Value(0.8) : WorkflowFrames.Value(0.1)));
        }
        api.StopAndWaitUntilFinished();

        Assert.Empty(errors);
        var objects = json.Select(j => JsonDocument.Parse(j).RootElement).ToList();
        Assert.Equal(2, objects.Count);
        Assert.Equal([3L, 1L], objects.Select(o => o.GetProperty("StartLine").GetInt64()));
        Assert.Equal([5L, 7L], objects.Select(o => o.GetProperty("EndLine").GetInt64()));
        // The first descriptor is the area: 3 x 2 = 6 pixels for B and 3 x 6 = 18 for A.
        Assert.Equal([6f, 18f], objects.Select(o => o.GetProperty("Descriptors")[0].GetSingle()));
    }
}
