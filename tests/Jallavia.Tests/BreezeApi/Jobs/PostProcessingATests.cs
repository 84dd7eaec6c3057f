using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.MultiCamera.PostProcessing;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Util;
using Xunit;

namespace Jallavia.Tests.BreezeApi.Jobs;

/// <summary>
/// The post-processing transforms a client runs on a stored measurement (raw file beside its dark
/// and white references), each through its public entry.
/// </summary>
// Loading a workflow points the process-wide MasterCache at it.
[Collection("BreezeWorkflow")]
public class PostProcessingATests : IDisposable
{
    private const int Width = 3;
    private readonly string _dir = Directory.CreateTempSubdirectory("pp-a-").FullName;
    private readonly RtWorkflow _workflow;
    private int _measurements;

    public PostProcessingATests() => _workflow = WorkflowFrames.Workflow(_dir);

    public void Dispose() => Directory.Delete(_dir, true);

    private static IBreezeProgress Progress => BreezeProgressImpl.CreateEmpty();

    /// <summary>Writes name.raw/.hdr in the folder: lines frames of the value of (line, band, pixel).</summary>
    private static void Write(string folder, string name, string[] bandNames, int lines, Func<int, int, int, int> value) =>
        WorkflowFrames.WriteRaw(folder, name, Enumerable.Range(0, lines)
            .Select(l => (RawFrame)WorkflowFrames.Frame(bandNames.Length, Width, l, (b, p) => (short)value(l, b, p))).ToList(), new BandNames(bandNames));

    /// <summary>A measurement of the data with a dark and a white reference of five frames each.</summary>
    private Measurement Measurement(string[] bandNames, int lines, Func<int, int, int, int> value,
        Func<int, int> dark, Func<int, int> white)
    {
        var folder = Directory.CreateDirectory(Path.Combine(_dir, "m" + _measurements++)).FullName;
        Write(folder, "measurement", bandNames, lines, value);
        Write(folder, "darkref_measurement", bandNames, 5, (_, b, _) => dark(b));
        Write(folder, "whiteref_measurement", bandNames, 5, (_, b, _) => white(b));
        return new Measurement(_workflow, folder);
    }

    private static List<RawFrame> Frames(string file) => new RawFile(file).ReadFrames();

    private static string[] Names(string file) => new RawFile(file).ReadHeader().BandNames.ToArray();

    [Fact]
    public void CropKeepsTheListedBandsInOrderAndMaskRemovesThem()
    {
        string[] names = ["400", "410", "420", "430"];
        var measurement = Measurement(names, 2, (l, b, p) => 100 * b + 10 * l + p, b => 5 + b, b => 1000 + b);
        var raw = measurement.RawFile.File;

        // An empty list leaves the measurement as it is.
        TransformCropSpectrum.Mask(Progress, measurement, new CommandArgs(new Dictionary<string, string> { ["Band"] = "" }));
        Assert.Equal(names, Names(raw));

        // Crop in place: data and both references keep bands 3 and 1, in that order.
        TransformCropSpectrum.Crop(Progress, measurement, new CommandArgs(new Dictionary<string, string> { ["Band"] = "3;1" }));

        Assert.Equal(["430", "410"], Names(raw));
        var frames = Frames(raw);
        Assert.Equal(2, frames.Count);
        Assert.Equal(2, frames[0].Rows.Value);
        Assert.Equal(312f, frames[1][(WavelengthIndex)0, (PixelIndex)2]);
        Assert.Equal(110f, frames[1][(WavelengthIndex)1, (PixelIndex)0]);
        Assert.Equal(1003f, Frames(measurement.WhiteReference.File)[4][(WavelengthIndex)0, (PixelIndex)1]);
        Assert.Equal(6f, Frames(measurement.DarkReference.File)[0][(WavelengthIndex)1, (PixelIndex)2]);
        // The measurement records its new band count.
        Assert.Equal(2, new Measurement(measurement.Folder, _workflow).MetaDataProperties.GetNumberInt("Wavelength"));

        // Mask into another folder: band 0 of the two is removed there and the measurement stays.
        var output = Path.Combine(_dir, "masked");
        TransformCropSpectrum.Mask(Progress, measurement,
            new CommandArgs(new Dictionary<string, string> { ["Band"] = "0", ["OutputFolder"] = output }));

        Assert.Equal(["410"], Names(Path.Combine(output, "measurement.raw")));
        Assert.Equal(101f, Frames(Path.Combine(output, "measurement.raw"))[0][(WavelengthIndex)0, (PixelIndex)1]);
        Assert.Equal(1001f, Frames(Path.Combine(output, "whiteref_measurement.raw"))[0][(WavelengthIndex)0, (PixelIndex)0]);
        Assert.Equal(2, Frames(raw)[0].Rows.Value);
    }

    [Fact]
    public void SmoothTakesTheMedianOfEachPixelsNeighbourhoodOverLinesAndPixels()
    {
        // Band 0: lines 0-2 hold 0 1 2 / 3 500 5 / 6 7 8; band 1 is the same plus 1000.
        var measurement = Measurement(["0", "1"], 3, (l, b, p) => 1000 * b + (l == 1 && p == 1 ? 500 : 3 * l + p), _ => 0, _ => 1);

        TransformSmooth.TransformImages(Progress, measurement, new CommandArgs(new Dictionary<string, string>()));

        var frames = Frames(Path.Combine(measurement.Folder, "measurement.raw"));
        Assert.Equal(3, frames.Count);
        // Middle: all nine values, the median is 5. Corner (0,0): of 0 1 3 500 the upper middle, 3.
        // Edge (0,1): of 0 1 2 3 5 500 the upper middle, 3. Corner (2,2): of 5 7 8 500, 8.
        Assert.Equal(5f, frames[1][(WavelengthIndex)0, (PixelIndex)1]);
        Assert.Equal(3f, frames[0][(WavelengthIndex)0, (PixelIndex)0]);
        Assert.Equal(1003f, frames[0][(WavelengthIndex)1, (PixelIndex)1]);
        Assert.Equal(1008f, frames[2][(WavelengthIndex)1, (PixelIndex)2]);
    }

    [Fact]
    public void DetectorJumpDropsTheOverlapAndScalesTheSecondDetectorToTheFirst()
    {
        // Two detectors: 400-430, then 415-445. The overlap is bands 2-3 of the first and 4-5 of the second.
        string[] names = ["400", "410", "420", "430", "415", "425", "435", "445"];
        int[] levels = [100, 110, 200, 210, 240, 260, 300, 320];
        var measurement = Measurement(names, 2, (_, b, p) => levels[b] * (p + 1), _ => 10, b => 1000 + b);
        var raw = measurement.RawFile.File;

        DetectorJump.TransformImages(Progress, measurement);

        Assert.Equal(["400", "410", "415", "425", "435", "445"], Names(raw));
        var frame = Frames(raw)[1];
        Assert.Equal(6, frame.Rows.Value);
        // The first detector's bands stay; the second's are scaled by band 2 / mean(bands 4, 5) = 200 / 250.
        Assert.Equal(110f * 3, frame[(WavelengthIndex)1, (PixelIndex)2]);
        Assert.Equal(192f, frame[(WavelengthIndex)2, (PixelIndex)0]);
        Assert.Equal(256f * 2, frame[(WavelengthIndex)5, (PixelIndex)1]);
        // The references lose the same bands: the white's last band is 1007 * 1002 / mean(1004, 1005), cut to 1004.
        var white = Frames(measurement.WhiteReference.File)[0];
        Assert.Equal(6, white.Rows.Value);
        Assert.Equal(1001f, white[(WavelengthIndex)1, (PixelIndex)0]);
        Assert.Equal(1004f, white[(WavelengthIndex)5, (PixelIndex)0]);
        Assert.Equal(6, new Measurement(measurement.Folder, _workflow).MetaDataProperties.GetNumberInt("Wavelength"));
    }

    [Fact]
    public void MeasurementDataBecomesReflectanceOrAbsorbanceWithTheReferences()
    {
        // Dark 100 before and 300 after the scan, white 1100: line 0 is corrected with dark 100, line 2 with 300.
        var measurement = Measurement(["0", "1"], 3, (l, b, p) => p == 2 && l == 0 ? 4095 : 100 * (l + 1) + 250 * (p + b), _ => 100, _ => 1100);
        Write(measurement.Folder, "darkref_measurement_after", ["0", "1"], 5, (_, _, _) => 300);
        measurement.MetaDataProperties.Add("MaxSignal", 4095);

        Assert.True(TransformMeasurementData.TransformImages(Progress, measurement, 7, RtWorkflow.ReferenceConvertTo.Reflectance));

        var frames = Frames(Path.Combine(measurement.Folder, "measurement.raw"));
        Assert.Equal(3, frames.Count);
        Assert.Equal(0f, frames[0][(WavelengthIndex)0, (PixelIndex)0]);
        Assert.Equal(0.5f, frames[0][(WavelengthIndex)1, (PixelIndex)1]);
        // Line 1 is halfway: dark 200.
        Assert.Equal(0.25f, frames[1][(WavelengthIndex)0, (PixelIndex)1]);
        Assert.Equal(0.75f, frames[2][(WavelengthIndex)1, (PixelIndex)2]);
        // A saturated raw value gives maxSaturated.
        Assert.Equal(7f, frames[0][(WavelengthIndex)0, (PixelIndex)2]);
        Assert.Null(measurement.WhiteReference);
        Assert.False(File.Exists(Path.Combine(measurement.Folder, "darkref_measurement.raw")));

        // Absorbance: -log10 of the reflectance, 0.1 gives 1.
        var absorbance = Measurement(["0"], 1, (_, _, p) => 100 + 100 * (p + 1), _ => 100, _ => 1100);
        Assert.True(TransformMeasurementData.TransformImages(Progress, absorbance, 7, RtWorkflow.ReferenceConvertTo.Absorbance));
        var line = Frames(Path.Combine(absorbance.Folder, "measurement.raw"))[0];
        Assert.Equal(1f, line[(WavelengthIndex)0, (PixelIndex)0], 4);
        Assert.Equal(-Math.Log10(0.3), line[(WavelengthIndex)0, (PixelIndex)2], 4);
    }

    [Fact]
    public void MaskPixelsZeroesEveryBandOutsideTheSegmentsShapesAndWhereItsPredictionIsZero()
    {
        var workflow = Path.Combine(_dir, "segmentation.xml");
        File.WriteAllText(workflow, """
            <breezeapi name="S" id="w2" sourceversion="1.0.0">
              <graph type="evaluation">
                <function type="None">
                  <function type="IntensitySegmentation" id="seg1">
                    <param name="expression">B1 &gt; 0.5</param><param name="analyse">segmodel</param>
                  </function>
                </function>
              </graph>
              <analyse id="segmodel" name="Seg" method="ClassificationExpression">
                <variables><qualitative name="Type" id="type"><class name="Background"/><class name="Sample"/></qualitative></variables>
              </analyse>
            </breezeapi>
            """);
        var measurement = Measurement(["0", "1"], 3, (l, b, p) => 1 + 10 * l + p + 100 * b, _ => 0, _ => 1);
        // seg1's object covers pixels 0-1 of lines 0-1; its prediction band is 0 at line 0, pixel 1.
        var sample = new Sample("seg1");
        sample.SamplePath.SetSelectionPath([[0, 0], [2, 0], [2, 2], [0, 2]]);
        measurement.RootSample.AddChild(sample);
        Write(measurement.Folder, "measurement_prediction", ["segmodel_type"], 3, (l, _, p) => l == 0 && p == 1 ? 0 : 1);

        TransformMaskPixels.TransformImages(Progress, measurement,
            new CommandArgs(new Dictionary<string, string> { ["XmlFile"] = workflow, ["SegIds"] = "seg1" }));

        var frames = Frames(Path.Combine(measurement.Folder, "measurement.raw"));
        float[][] Band(int b) => frames.Select(f => Enumerable.Range(0, Width).Select(p => f[(WavelengthIndex)b, (PixelIndex)p]).ToArray()).ToArray();
        Assert.Equal([[1f, 0f, 0f], [11f, 12f, 0f], [0f, 0f, 0f]], Band(0));
        Assert.Equal([[101f, 0f, 0f], [111f, 112f, 0f], [0f, 0f, 0f]], Band(1));
    }

    /// <summary>Each segment's prediction band filters only that segment's shapes, not those of the segments before it.</summary>
    [Fact]
    public void MaskPixelsFiltersEachSegmentByItsOwnPrediction()
    {
        var workflow = Path.Combine(_dir, "segmentations.xml");
        File.WriteAllText(workflow, """
            <breezeapi name="S" id="w3" sourceversion="1.0.0">
              <graph type="evaluation">
                <function type="None">
                  <function type="IntensitySegmentation" id="seg1"><param name="expression">B1 &gt; 0.5</param><param name="analyse">segmodel</param></function>
                  <function type="IntensitySegmentation" id="seg2"><param name="expression">B1 &gt; 0.5</param><param name="analyse">segmodel2</param></function>
                </function>
              </graph>
              <analyse id="segmodel" name="Seg" method="ClassificationExpression">
                <variables><qualitative name="Type" id="type"><class name="Background"/><class name="Sample"/></qualitative></variables>
              </analyse>
              <analyse id="segmodel2" name="Seg2" method="ClassificationExpression">
                <variables><qualitative name="Kind" id="kind"><class name="Background"/><class name="Sample"/></qualitative></variables>
              </analyse>
            </breezeapi>
            """);
        var measurement = Measurement(["0"], 2, (l, _, p) => 1 + 10 * l + p, _ => 0, _ => 1);
        // seg1 covers pixels 0-1 and seg2 pixel 2; seg1's band is 0 at line 0, pixel 1, seg2's outside pixel 2.
        var first = new Sample("seg1");
        first.SamplePath.SetSelectionPath([[0, 0], [2, 0], [2, 2], [0, 2]]);
        measurement.RootSample.AddChild(first);
        var second = new Sample("seg2");
        second.SamplePath.SetSelectionPath([[2, 0], [3, 0], [3, 2], [2, 2]]);
        measurement.RootSample.AddChild(second);
        Write(measurement.Folder, "measurement_prediction", ["segmodel_type", "segmodel2_kind"], 2,
            (l, b, p) => b == 0 ? (l == 0 && p == 1 ? 0 : 1) : (p == 2 ? 1 : 0));

        TransformMaskPixels.TransformImages(Progress, measurement,
            new CommandArgs(new Dictionary<string, string> { ["XmlFile"] = workflow, ["SegIds"] = "seg1;seg2" }));

        var frames = Frames(Path.Combine(measurement.Folder, "measurement.raw"));
        Assert.Equal([[1f, 0f, 3f], [11f, 12f, 13f]], frames.Select(f => Enumerable.Range(0, Width).Select(p => f[(WavelengthIndex)0, (PixelIndex)p]).ToArray()));
    }

    /// <summary>
    /// Without a stored max signal it is estimated from the white reference of the RGB bands, each
    /// divided by its own band's target: band 3 of 930 on a target of 0.5 peaks at 1860, which rounds to 4095.
    /// </summary>
    [Fact]
    public void MaxSignalDividesTheWhiteOfEachRgbBandByThatBandsTarget()
    {
        var measurement = Measurement(["0", "1", "2", "3"], 2, (_, _, _) => 100, _ => 0, b => 900 + 10 * b);
        RawFileWriter.WriteFramesAndHeader(measurement.Folder, "whiteref_measurement", Frames(Path.Combine(measurement.Folder, "whiteref_measurement.raw")),
            BandNames.FromIndex(4), new RgbBands(0, 1, 2), referenceTarget: new RtReferenceTarget([1f, 1f, 1f, 0.5f]));

        var maxSignal = ApplyChangesHandler.GetOrCalculateMaxSignal(measurement, new RgbBands(3, 2, 1), false);

        Assert.Equal(4095f, maxSignal.Value);
    }

    [Fact]
    public void ConvertToWritesTheWorkflowsReflectanceOfEveryFrame()
    {
        var measurement = Measurement(["0", "1"], 3, (l, b, p) => 100 + 100 * (l + b + p), _ => 100, _ => 1100);
        var output = Directory.CreateDirectory(Path.Combine(_dir, "converted")).FullName;

        var file = TransformConvertTo.ConvertTo(Progress, _workflow, measurement, RtWorkflow.ReferenceConvertTo.Reflectance, output);

        Assert.Equal(Path.Combine(output, "measurement.raw"), file);
        var frames = Frames(file);
        Assert.Equal(3, frames.Count);
        Assert.Equal(DataSize.FLOAT32, frames[0].DataType);
        Assert.Equal(0f, frames[0][(WavelengthIndex)0, (PixelIndex)0], 4);
        Assert.Equal(0.3f, frames[1][(WavelengthIndex)1, (PixelIndex)1], 4);
        Assert.Equal(0.5f, frames[2][(WavelengthIndex)1, (PixelIndex)2], 4);
    }
}
