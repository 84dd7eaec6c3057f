/*
 * Checks that a segmentation node running an external Python script turns the pixels the script
 * labels into objects. The test writes the script and a workflow that points at it into a
 * temporary folder, loads the workflow, sets references, feeds ten frames holding a bright
 * rectangle, stops the API and checks the collected JSON objects and errors. Dispose deletes the
 * folder and everything in it.
 */
using System.Text.Json;
using Jallavia.Breeze.Api.Frames;
using Xunit;

namespace Jallavia.Tests.BreezeApi.Jobs;

/// <summary>
/// A workflow whose segmentation is a user's Python script: BreezeApi runs python3 on the script and the
/// pixels it labels become objects.
/// </summary>
[Collection("BreezeWorkflow")]
public class PythonSegmentationTests : IDisposable
{
    /// <summary>
    /// Load, SetReferences and Frame all take these sizes, so each frame matches the loaded
    /// workflow.
    /// </summary>
    private const int Width = 16;
    private const int Bands = 3;

    private readonly string _folder = Directory.CreateTempSubdirectory("python-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    // Reads (value count, band count, values) and answers one label per pixel: 1 where band 0 is above 0.5.
    private const string Script = """
        import struct, sys
        source, sink = sys.stdin.buffer, sys.stdout.buffer
        while True:
            head = source.read(8)
            if len(head) < 8:
                break
            count, bands = struct.unpack('<ii', head)
            values = struct.unpack('<%df' % count, source.read(4 * count))
            labels = [1.0 if values[i] > 0.5 else 0.0 for i in range(0, count, bands)]
            sink.write(struct.pack('<i%df' % len(labels), len(labels), *labels))
            sink.flush()
        """;

    /// <summary>
    /// The script path is put into the file parameter as given; minarea 4 drops smaller regions,
    /// and the nested Spatial node gives each object its descriptor.
    /// </summary>
    private static string Workflow(string script) => $"""
        <breezeapi name="Python" id="wf-py-1" sourceversion="1.0.0">
          <settings><referenceConvertTo maxSaturatedBand="0">Reflectance</referenceConvertTo></settings>
          <graph type="evaluation">
            <function type="None">
              <function type="PythonSegmentation" id="seg1">
                <param name="file">{script}</param>
                <param name="interpreter">python3</param>
                <param name="minarea">4</param>
                <function type="Spatial" id="area"><param name="siunit">false</param></function>
              </function>
            </function>
          </graph>
        </breezeapi>
        """;

    /// <summary>
    /// Every band of a pixel gets the same value, so band 0, the one the script tests, carries the
    /// pixel's value.
    /// </summary>
    private static ShortFrame Frame(long frameNumber, Func<int, short> valueOfPixel) =>
        WorkflowFrames.Frame(Bands, Width, frameNumber, (_, p) => valueOfPixel(p));

    [Fact]
    public void PythonScriptLabelsThePixelsOfTheObjects()
    {
        var script = Path.Combine(_folder, "segment.py");
        File.WriteAllText(script, Script);
        var workflow = Path.Combine(_folder, "workflow.xml");
        File.WriteAllText(workflow, Workflow(script));
        var (api, json, errors) = WorkflowFrames.Load(workflow, Bands, Width);
        WorkflowFrames.SetReferences(api, _folder, Bands, Width);

        // Reflectance 0.8 on columns 4-9 of lines 2-5, 0.1 elsewhere.
        for (var n = 0; n < 10; n++)
        {
            // The lambda captures this per-iteration copy, so it sees this frame's line even if it
            // runs after n has moved on.
            var line = n;
            api.PredictFrame(Frame(n, p => p is >= 4 and <= 9 && line is >= 2 and <= 5 ? WorkflowFrames.Value(0.8) : WorkflowFrames.Value(0.1)));
        }
        // Waiting here lets every object be reported before the assertions read json and errors.
        api.StopAndWaitUntilFinished();

        Assert.Empty(errors);
        var objects = json.Select(j => JsonDocument.Parse(j).RootElement).ToList();
        var found = Assert.Single(objects);
        // 24 is 6 columns (4-9) times 4 lines (2-5); the rectangle is one connected region, well
        // over minarea, hence one object.
        Assert.Equal(24f, found.GetProperty("Descriptors")[0].GetSingle());
        Assert.Equal(2L, found.GetProperty("StartLine").GetInt64());
    }
}
