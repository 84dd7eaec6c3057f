/*
 * Writes a two-member unmixing workflow to a temporary folder and loads it for four bands and
 * eight pixels a line. It then sets the references and feeds eight frames in which every pixel
 * holds the same known mixture. After StopAndWaitUntilFinished, the first descriptor of the first
 * JSON result must give the amount of member A.
 */
using System.Text.Json;
using Jallavia.Breeze.Api.Frames;
using Xunit;

namespace Jallavia.Tests.BreezeApi.Jobs;

/// <summary>
/// Unmixing job: a workflow whose analyse has method "QuantificationUnmixing" (RtConstrainedUnmixingModuleHolder)
/// with two end members; a PlsPred descriptor reads the first member's amount of each object.
/// </summary>
[Collection("BreezeWorkflow")]
public class UnmixingTests : IDisposable
{
    /// <summary>
    /// Pixels per frame line.
    /// </summary>
    private const int Width = 8;
    /// <summary>
    /// Must match the four wavelengths 0..3 listed for each end member in the workflow.
    /// </summary>
    private const int Bands = 4;

    private readonly string _folder = Directory.CreateTempSubdirectory("apif-unmix-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    // Band names are the indices 0..3, which serve as wavelengths. The model frame has one row per
    // variable: the members A and B, then the fit's R² (the unmixer writes it after the amounts).
    private const string Workflow = """
        <breezeapi name="Unmixing" id="wf-unmix-1" sourceversion="1.0.0">
          <settings><referenceConvertTo maxSaturatedBand="0">Reflectance</referenceConvertTo></settings>
          <graph type="evaluation">
            <function type="None">
              <function type="FramesSegmentation" id="seg1">
                <param name="frames">6</param>
                <function type="PlsPred" id="amountA"><param name="analyse">unmix1</param></function>
              </function>
            </function>
          </graph>
          <analyse id="unmix1" name="Unmix" method="QuantificationUnmixing">
            <variables><quantitative name="A" id="a"/><quantitative name="B" id="b"/><quantitative name="R2" id="r2"/></variables>
            <models variables="4" variableIndex="0,1,2,3">
              <model name="Unmixing">
                <module name="Base" type="model">
                  <parameter name="range" type="string">0:3</parameter>
                  <parameter name="endMembers" type="value">2</parameter>
                  <parameter name="method" type="value">0</parameter>
                  <parameter name="correction" type="value">0</parameter>
                  <parameter name="expression" type="string"></parameter>
                </module>
                <module name="endMember1" type="model">
                  <parameter name="name" type="string">A</parameter>
                  <parameter name="wavelength" type="vector">0,1,2,3</parameter>
                  <parameter name="vector" type="vector">0.8,0.6,0.4,0.2</parameter>
                </module>
                <module name="endMember2" type="model">
                  <parameter name="name" type="string">B</parameter>
                  <parameter name="wavelength" type="vector">0,1,2,3</parameter>
                  <parameter name="vector" type="vector">0.2,0.3,0.5,0.9</parameter>
                </module>
              </model>
            </models>
          </analyse>
        </breezeapi>
        """;

    /// <summary>
    /// The pixel index is ignored, so every pixel of a frame gets the same value for a given band.
    /// </summary>
    private static ShortFrame Frame(long frameNumber, Func<int, short> valueOfBand) =>
        WorkflowFrames.Frame(Bands, Width, frameNumber, (b, _) => valueOfBand(b));

    [Fact]
    public void UnmixesAMixtureIntoItsEndMemberAmounts()
    {
        var path = Path.Combine(_folder, "workflow.xml");
        File.WriteAllText(path, Workflow);
        // Load hands back the API together with the JSON results and errors it collects while
        // frames run.
        var (api, json, errors) = WorkflowFrames.Load(path, Bands, Width);
        // The references are set before the first frame, since the workflow's settings convert
        // frames to reflectance.
        WorkflowFrames.SetReferences(api, _folder, Bands, Width);

        // Every pixel is 0.3 A + 0.7 B = (0.38, 0.39, 0.47, 0.69) in reflectance.
        float[] a = [0.8f, 0.6f, 0.4f, 0.2f];
        float[] b = [0.2f, 0.3f, 0.5f, 0.9f];
        for (var n = 0; n < 8; n++)
            api.PredictFrame(Frame(n, band => WorkflowFrames.Value(0.3 * a[band] + 0.7 * b[band])));
        // Waits until every frame is processed, so json and errors are complete before the
        // assertions run.
        api.StopAndWaitUntilFinished();

        Assert.Empty(errors);
        // Descriptors[0] is the PlsPred "amountA" descriptor of the first object found.
        var amount = JsonDocument.Parse(json.First()).RootElement.GetProperty("Descriptors")[0].GetSingle();
        // The mixture is exact, so the amount of A comes back as its weight 0.3, checked to three
        // decimal places.
        Assert.Equal(0.3f, amount, 3);
    }
}
