using System.Globalization;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util;
using Jallavia.Tests.Runtime;
using Xunit;

namespace Jallavia.Tests.BreezeApi.Jobs;

/// <summary>
/// Actions reached through a workflow's action nodes: after each object's descriptors are known the
/// evaluation runs the actions beside them (a FramesSegmentation object, a PLS model on reflectance
/// predicting B0 + 2 B1).
/// </summary>
[Collection("BreezeWorkflow")]
public class ActionWorkflowTests : IDisposable
{
    private const int Width = 8;
    private const int Bands = 4;

    private readonly string _folder = Directory.CreateTempSubdirectory("apif-action-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    private const string Workflow = $"""
        <breezeapi name="Actions" id="wf-act-1" sourceversion="1.0.0">
          <settings><referenceConvertTo maxSaturatedBand="0">Reflectance</referenceConvertTo></settings>
          <graph type="evaluation">
            <function type="None">
              <function type="FramesSegmentation" id="seg1">
                <param name="frames">6</param>
                <param name="gap">2</param>
                <function type="Object" id="start" alias="Start"/>
                <function type="PlsPred" id="pls" alias="Index"><param name="analyse">pls1</param></function>
                ACTION
              </function>
            </function>
          </graph>
          {WorkflowFrames.PlsAnalyse}
        </breezeapi>
        """;

    private static ShortFrame Frame(long frameNumber, short value) =>
        WorkflowFrames.Frame(Bands, Width, frameNumber, (_, _) => value);

    /// <summary>Loads the workflow with the action, predicts two objects of reflectance 0.5 (index 1.5).</summary>
    private List<Exception> Run(string action, string analyse = "")
    {
        var path = Path.Combine(_folder, "workflow.xml");
        File.WriteAllText(path, Workflow.Replace("ACTION", action).Replace("</breezeapi>", analyse + "</breezeapi>"));
        var (api, _, errors) = WorkflowFrames.Load(path, Bands, Width);
        WorkflowFrames.SetReferences(api, _folder, Bands, Width);
        // Objects on lines 0-5 and 8-13.
        for (var n = 0; n < 16; n++)
            api.PredictFrame(Frame(n, 600));
        api.StopAndWaitUntilFinished();
        return errors;
    }

    [Fact]
    public void LogActionWritesAHeaderAndOneLinePerObject()
    {
        var log = Path.Combine(_folder, "objects.log");
        var errors = Run($"""<function type="LogAction" id="log"><param name="file">{log}</param></function>""");

        Assert.Empty(errors);
        var lines = File.ReadAllLines(log);
        Assert.Equal("Timestamp;Start;Index", lines[0]);
        Assert.Equal(3, lines.Length);
        Assert.Equal(["0", "1.5"], lines[1].Split(';')[1..].Select(v => float.Parse(v, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)));
        Assert.Equal("8", lines[2].Split(';')[1]);
    }

    /// <summary>
    /// The service posts each object with the class of the first classification beside it: a SIMCA model
    /// around reflectance 0.5 puts both objects in class 1.
    /// </summary>
    [Fact]
    public async Task WebserviceActionPostsTheFoundObjectAsJsonWithBasicAuthentication()
    {
        var port = RuntimeTests.FreePort();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        var received = server.GetContextAsync();

        var errors = Run($"""
            <function type="PlsClassification" id="kind"><param name="analyse">simca1</param><param name="pixel">false</param></function>
            <function type="WebserviceAction" id="web">
              <param name="host">127.0.0.1:{port}</param><param name="path">objects</param><param name="service">ABB Robot</param>
              <param name="username">user</param><param name="password">secret</param>
            </function>
            """, """
            <analyse id="simca1" name="Kind" method="SimcaClassification">
              <variables><qualitative name="Kind" id="kind"><class name="-" color="#000000" noclass=""/><class name="A" color="#ff0000"/></qualitative></variables>
              <models variables="4" variableIndex="0,1,2,3">
                <model name="A">
                  <module name="Center" type="forward"><parameter name="vector" type="vector">0.5,0.5,0.5,0.5</parameter></module>
                  <module name="DmodX" type="model"><parameter name="P" type="matrix">[4,1]0.5,0.5,0.5,0.5</parameter><parameter name="S0" type="matrix">[1,1]0.1</parameter></module>
                  <module name="Dcrit" type="model"><parameter name="dcrit" type="value">1</parameter></module>
                </model>
              </models>
            </analyse>
            """);

        var context = await received.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Empty(errors);
        Assert.Equal("POST", context.Request.HttpMethod);
        Assert.Equal("/objects", context.Request.Url!.AbsolutePath);
        Assert.Equal("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("user:secret")),
            context.Request.Headers["Authorization"]);
        using var body = await JsonDocument.ParseAsync(context.Request.InputStream);
        var json = body.RootElement;
        Assert.Equal(1, json.GetProperty("class").GetInt32());
        // The posts are not awaited, so either object's may come first: lines 0-5 or 8-13.
        var start = json.GetProperty("startFrameNumber").GetInt64();
        Assert.Contains(start, new[] { 0L, 8L });
        Assert.Equal(start + 6, json.GetProperty("endFrameNumber").GetInt64());
        Assert.Equal(Width, json.GetProperty("boundWidth").GetInt32());
        Assert.Equal(6, json.GetProperty("boundHeight").GetInt32());
        context.Response.Close();
    }

    /// <summary>
    /// The index 1.5 on the input range 0-3 maps linearly onto the output range 2-8 V: 5 V on channel 1
    /// of the analog module on the port. Above or below the input range it stays at the output range's bound.
    /// </summary>
    [Theory]
    [InlineData("0-3=2-8", 5f)]
    [InlineData("0-1=2-8", 8f)]
    [InlineData("2-3=2-8", 2f)]
    public void LucidControlActionSetsTheAnalogOutputFromTheDescriptor(string groupings, float volts)
    {
        var port = "/dev/ttyTEST" + Guid.NewGuid().ToString("N")[..6];
        // The holder keeps one device per port and the action takes it from there; the workflow's
        // clean-up closes it again. The stand-in module keeps the last value set per channel.
        var device = LucidControlDeviceHolder.Instance.GetDevice(port, false);
        var errors = Run($"""
            <function type="LucidControlAction" id="lucid">
              <param name="comPort">{port}</param><param name="channel">1</param>
              <param name="groupings">{groupings}</param><param name="nodeId">pls</param>
            </function>
            """);

        Assert.Empty(errors);
        var outputs = (float[])typeof(lucidio.LucidControlAO).GetField("_outputs", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(device)!;
        Assert.Equal(volts, outputs[1], 3);
    }
}
