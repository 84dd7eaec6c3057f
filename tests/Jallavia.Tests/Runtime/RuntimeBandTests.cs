using Newtonsoft.Json.Linq;
using Xunit;

namespace Jallavia.Tests.Runtime;

public partial class RuntimeTests
{
    private static string BandWorkflow(string convertTo, string function) => $"""
        <breezeapi name="Bands" id="bands-1" sourceversion="1.0.0">
          <settings><referenceConvertTo maxSaturatedBand="0">{convertTo}</referenceConvertTo></settings>
          <graph type="evaluation"><function type="None">
            <function type="FramesSegmentation" id="seg1"><param name="frames">5</param><param name="gap">0</param>{function}</function>
          </function></graph>
          <analyse id="levels" name="Level" method="ClassificationExpression">
            <variables><qualitative name="Level" id="level"><class name="Low"/><class name="High"/></qualitative></variables>
          </analyse>
        </breezeapi>
        """;

    /// <summary>
    /// The object's 256 bands (the camera bins rows by 4 at most), each the average of value(reflectance): the
    /// stand-in's ramp (line + 20 µs + 4 x + 4 band) over the white reference of lines 1-5 and a dark of zeros.
    /// </summary>
    private static double[] Profile(JObject found, Func<double, double> value) => Enumerable.Range(0, 256).Select(band =>
        Enumerable.Range((int)(long)found["StartLine"], 5).SelectMany(line => Enumerable.Range(0, 320)
            .Select(x => value((line + 20 + 4.0 * x + 4 * band) / (23 + 4.0 * x + 4 * band)))).Average()).ToArray();

    /// <summary>
    /// Without a group folder the predictor keeps only the bands that its steps read (here B2) and the RGB bands;
    /// the expressions still read their own band of the objects' average profile.
    /// </summary>
    [Fact]
    public void Runtime_ExpressionDescriptorsReadTheirBandOfTheCutProfile()
    {
        using var runtime = StartRuntime();
        using var commands = new Client(runtime.CommandPort);
        using var events = new Client(runtime.EventPort);
        Assert.True((bool)commands.Send("""{"Id":1,"Command":"SetProperty","Name":"IntegrationTime","Value":"20"}""")["Success"]);
        WriteReferences(runtime, zeroDark: true);

        // The first three objects: lines 1-5 (reflectance 1), 6-10 and 11-15.
        List<JObject> Predict(string convertTo, string function)
        {
            File.WriteAllText(Path.Combine(runtime.WorkspacePath, "bands.xml"), BandWorkflow(convertTo, function));
            Load(runtime, runtime.GetCamera(0), file: "bands.xml");
            Assert.True((bool)commands.Send("""{"Id":2,"Command":"StartPrediction","FrameCount":15}""")["Success"]);
            var found = new List<JObject> { NextObject(events), NextObject(events), NextObject(events) };
            commands.Send("""{"Id":3,"Command":"StopPrediction"}""");
            return found;
        }

        const string b2 = """<function type="Function" id="b2"><param name="expression">B2</param></function>""";
        var reflectance = Predict("Reflectance", b2)[2];
        Assert.Equal(Profile(reflectance, r => r)[1], (float)reflectance["Descriptors"][0], 5);

        var absorbance = Predict("Absorbance", b2)[2];
        Assert.Equal(Profile(absorbance, r => -Math.Log10(r))[1], (float)absorbance["Descriptors"][0], 3);

        // SNV over all 256 bands of the profile.
        var snv = Predict("Reflectance", b2.Replace("</function>", """<param name="transformations">SNV</param></function>"""))[2];
        var profile = Profile(snv, r => r);
        var mean = profile.Average();
        var std = Math.Sqrt(profile.Sum(r => (r - mean) * (r - mean)) / 255);
        Assert.Equal((profile[1] - mean) / std, (float)snv["Descriptors"][0], 3);

        // The classification alone asks for the averages its rules read. B2 of the objects: 1, 1.015, 1.031.
        var classes = Predict("Reflectance", """
            <function type="ExpressionClassification" id="level"><param name="analyse">levels</param>
              <param name="expression"><expression id="High">B2 &gt; 1.03</expression><expression id="Low">B2 &lt;= 1.03</expression></param>
            </function>
            """);
        Assert.Equal([0f, 0f, 1f], classes.Select(o => (float)o["Descriptors"][0]));
    }
}
