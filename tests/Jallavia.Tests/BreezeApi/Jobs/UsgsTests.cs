using System.Text.Json;
using Jallavia.Breeze.Api.Frames;
using Xunit;

namespace Jallavia.Tests.BreezeApi.Jobs;

/// <summary>
/// USGS matching job: a workflow whose analyse has method "ClassificationUsgs" (RtUsgsModuleHolder)
/// with a two-entry spectral library; the UsgsDescriptor names the entry whose absorption feature
/// the object shows.
/// </summary>
[Collection("BreezeWorkflow")]
public class UsgsTests : IDisposable
{
    private const int Width = 8;
    private const int Bands = 12;

    private readonly string _folder = Directory.CreateTempSubdirectory("apif-usgs-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    // Twelve bands named 0..11 (the wavelengths). The library: A has an absorption feature at 3
    // (shoulders 1-2 and 5-6), B one at 8 (shoulders 6-7 and 10-11). Model frames hold the class in
    // row 0 and the best score in row 1: the Score variable and the second model name that row.
    private const string Workflow = """
        <breezeapi name="Usgs" id="wf-usgs-1" sourceversion="1.0.0">
          <settings><referenceConvertTo maxSaturatedBand="0">Reflectance</referenceConvertTo></settings>
          <graph type="evaluation">
            <function type="None">
              <function type="FramesSegmentation" id="seg1">
                <param name="frames">6</param>
                <function type="UsgsDescriptor" id="mineral"><param name="analyse">usgs1</param></function>
              </function>
            </function>
          </graph>
          <analyse id="usgs1" name="Minerals" method="ClassificationUsgs">
            <variables><qualitative name="Mineral" id="mineral"><class name="-" color="#000000" noclass=""/><class name="A" color="#ff0000"/><class name="B" color="#0000ff"/></qualitative><quantitative name="Score" id="score"/></variables>
            <models variables="12" variableIndex="0,1,2,3,4,5,6,7,8,9,10,11">
              <model name="Class">
                <module name="Base" type="model">
                  <parameter name="threshold" type="value">0.5</parameter>
                  <parameter name="endMembers" type="value">2</parameter>
                </module>
                ENDMEMBER1
                ENDMEMBER2
              </model>
              <model name="Score"/>
            </models>
          </analyse>
        </breezeapi>
        """;

    private static string EndMember(int number, string name, int dip, string left, string right) => $"""
        <module name="endMember{number}" type="model">
          <parameter name="name" type="string">{name}</parameter>
          <parameter name="wavelength" type="vector">0,1,2,3,4,5,6,7,8,9,10,11</parameter>
          <parameter name="vector" type="vector">{string.Join(",", Spectrum(dip).Select(v => v.ToString(System.Globalization.CultureInfo.InvariantCulture)))}</parameter>
          <parameter name="numberOfRegions" type="value">1</parameter>
          <parameter name="leftpos" type="vector">{left}</parameter>
          <parameter name="rightpos" type="vector">{right}</parameter>
          <parameter name="featureweight" type="vector">1</parameter>
          <parameter name="weightedfitdepthconstraints" type="vector"></parameter>
          <parameter name="continuumconstraints" type="vector"></parameter>
          <parameter name="depthconstraints" type="vector"></parameter>
          <parameter name="fitconstraints" type="vector"></parameter>
        </module>
        """;

    // Flat 0.8 with a dip to 0.4 at band dip (0.6 beside it).
    private static float[] Spectrum(int dip) =>
        Enumerable.Range(0, Bands).Select(b => b == dip ? 0.4f : Math.Abs(b - dip) == 1 ? 0.6f : 0.8f).ToArray();

    private static ShortFrame Frame(long frameNumber, Func<int, short> valueOfBand) =>
        WorkflowFrames.Frame(Bands, Width, frameNumber, (b, _) => valueOfBand(b));

    [Fact]
    public void IdentifiesTheLibrarySpectrumThatTheObjectMatches()
    {
        var path = Path.Combine(_folder, "workflow.xml");
        File.WriteAllText(path, Workflow.Replace("ENDMEMBER1", EndMember(1, "A", 3, "1,2", "5,6"))
            .Replace("ENDMEMBER2", EndMember(2, "B", 8, "6,7", "10,11")));
        var (api, json, errors) = WorkflowFrames.Load(path, Bands, Width);
        WorkflowFrames.SetReferences(api, _folder, Bands, Width);

        // The object is B's spectrum at 90 %.
        var b = Spectrum(8);
        for (var n = 0; n < 8; n++)
            api.PredictFrame(Frame(n, band => WorkflowFrames.Value(0.9 * b[band])));
        api.StopAndWaitUntilFinished();

        Assert.Empty(errors);
        var descriptors = JsonDocument.Parse(json.First()).RootElement.GetProperty("Descriptors");
        Assert.Equal(2f, descriptors[0].GetSingle());
    }
}
