using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime.Evaluate;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Breeze.Api.Util.References;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;

namespace Jallavia.Tests.BreezeApi;

/// <summary>
/// Frames and reference files for the tests that run workflows through BreezeApi.
/// </summary>
internal static class WorkflowFrames
{
    /// <summary>
    /// The raw levels of the dark and white references the tests set.
    /// </summary>
    public const short Dark = 100, White = 1100;

    /// <summary>
    /// The raw value of a reflectance between the Dark and White levels.
    /// </summary>
    public static short Value(double reflectance) => (short)Math.Round(Dark + reflectance * (White - Dark));

    /// <summary>
    /// The analyse pls1: a PLS model of four bands predicting Index = B1 + 2 B2.
    /// </summary>
    public const string PlsAnalyse = """
        <analyse id="pls1" name="Index" method="QuantificationPls">
          <variables><quantitative name="Index" id="index"/></variables>
          <models variables="4" variableIndex="0,1,2,3">
            <model name="Pls"><module name="Pls" type="model">
              <parameter name="Bprim" type="matrix">[1,4]1,2,0,0</parameter>
              <parameter name="variables" type="sarray"><value>Index</value></parameter>
            </module></model>
          </models>
        </analyse>
        """;

    public static ShortFrame Frame(int bands, int width, long frameNumber, Func<int, int, short> valueOfBandAndPixel)
    {
        var frame = new ShortFrame(new BandCount(bands), new LineWidth(width), BandNames.FromIndex(bands))
        {
            PixelLine = new PixelLineWithTimestamp(frameNumber) { InTime = 1000 + frameNumber }
        };
        for (var b = 0; b < bands; b++)
            for (var p = 0; p < width; p++)
                frame[b, p] = valueOfBandAndPixel(b, p);
        return frame;
    }

    /// <summary>
    /// Sets the api's dark and white references from raw files in the folder of five frames of Dark and of White.
    /// </summary>
    public static void SetReferences(global::Jallavia.Breeze.Api.BreezeApi api, string folder, int bands, int width)
    {
        string WriteReference(string name, short value)
        {
            WriteRaw(folder, name, Enumerable.Range(0, 5).Select(i => (RawFrame)Frame(bands, width, i, (_, _) => value)).ToList());
            return Directory.GetFiles(folder, name + "*.raw").Single();
        }
        api.SetDarkReference(WriteReference("dark", Dark));
        api.SetWhiteReference(WriteReference("white", White));
    }

    /// <summary>
    /// Writes name.raw and its header in the folder, with the band names given or the band indices.
    /// </summary>
    public static void WriteRaw(string folder, string name, List<RawFrame> frames, BandNames bandNames = null)
    {
        bandNames ??= BandNames.FromIndex(frames[0].Rows.Value);
        RawFileWriter.WriteFramesAndHeader(folder, name, frames, bandNames, RgbBands.FromDefault(bandNames.ToBandCount(), bandNames), "test");
    }

    /// <summary>
    /// A workflow with no variables converting to reflectance, as a stored measurement needs one.
    /// </summary>
    public static RtWorkflow Workflow(string folder)
    {
        var file = Path.Combine(folder, "workflow.xml");
        File.WriteAllText(file, """
            <breezeapi name="W" id="w1" sourceversion="1.0.0">
              <settings><referenceConvertTo maxSaturatedBand="0">Reflectance</referenceConvertTo></settings>
              <graph type="evaluation"><function type="None"/></graph>
            </breezeapi>
            """);
        return new RtWorkflow(file, 16);
    }

    /// <summary>
    /// A BreezeApi with the workflow file loaded for lines of width pixels and bands, behind the licence check as
    /// the desktop's own workflows are (Source "Breeze"); it converts as the workflow says. The JSON of each found
    /// object (the root sample's children, or what objectsOf picks) and the errors are collected; inspect sees
    /// each object first.
    /// </summary>
    public static (global::Jallavia.Breeze.Api.BreezeApi api, List<string> json, List<Exception> errors) Load(string path, int bands, int width,
        Func<WorkflowEvaluation, IEnumerable<Sample>> objectsOf = null,
        Action<WorkflowEvaluation, Sample> inspect = null, Action<WorkflowInfo> configure = null)
    {
        var json = new List<string>();
        var errors = new List<Exception>();
        global::Jallavia.Breeze.Api.BreezeApi api = null;
        api = new global::Jallavia.Breeze.Api.BreezeApi(errors.Add, evaluation =>
        {
            foreach (var found in objectsOf?.Invoke(evaluation) ?? evaluation.RootSample.ChildList)
                lock (json)
                {
                    inspect?.Invoke(evaluation, found);
                    json.Add(new PredictionObject(0, found, evaluation.FrameAndRefs.Frames, api.DescriptorNodes, false, false).ToJson());
                }
        })
        {
            ReferenceHandler = new ReferenceHandler()
        };
        var info = new WorkflowInfo(true, new FieldOfView(width), new LineWidth(width), new BandCount(bands), new MaxSignal(4095))
        {
            Source = "Breeze"
        };
        configure?.Invoke(info);
        api.LoadWorkflow(path, info, width, width, bands, 4095);
        return (api, json, errors);
    }
}
