using System.Net.Sockets;
using Jallavia.Breeze.Api;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.Settings;
using Jallavia.Breeze.Api.Util.Measure;
using Jallavia.Breeze.Client.Core.Commands;
using Jallavia.Breeze.Runtime;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Jallavia.Tests.Runtime;

/// <summary>
/// The runtime on a workspace with the Basler stand-in camera, driven over its command and event
/// ports as a client would.
/// </summary>
[Collection("BreezeWorkflow")]
public class RuntimeTests
{
    private const string Basler = """<Basler><type>Basler Emulation - 21000001</type><fieldOfView>100</fieldOfView><rgbBands>30;20;10</rgbBands><binningSpatial>4</binningSpatial><binningSpectral>16</binningSpectral></Basler>""";

    /// <summary>
    /// The runtime started on a new workspace with the cameras elements given; the driver tests
    /// start their cameras through it too.
    /// </summary>
    internal static BreezeRuntime StartRuntime(string cameras = $"""<cameras selected="Basler">{Basler}</cameras>""")
    {
        var folder = Directory.CreateTempSubdirectory("breeze-ws").FullName;
        File.WriteAllText(Path.Combine(folder, "BreezeProperties.xml"), $"""
            <root>
              <server><commandPort>0</commandPort><eventPort>0</eventPort></server>
              <measurement><darkReferenceFrames>5</darkReferenceFrames><whiteReferenceFrames>5</whiteReferenceFrames><darkReferenceValid>0.02</darkReferenceValid></measurement>
              {cameras}
            </root>
            """);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Frames.xml"), Path.Combine(folder, "workflow.xml"));
        var runtime = new BreezeRuntime(new WorkspacePath(folder));
        runtime.Start();
        return runtime;
    }

    /// <summary>
    /// Reference files in the workspace, as a licensed capture leaves them: five frames of the camera each.
    /// </summary>
    private static void WriteReferences(BreezeRuntime runtime)
    {
        var camera = runtime.GetCamera(0);
        var workspace = new WorkspacePath(runtime.WorkspacePath);
        var reader = new CameraReader();
        workspace.WriteReferenceToFile(camera, new SpectralReference.DarkReference(reader.CaptureFramesInMemory(camera, 5)));
        workspace.WriteReferenceToFile(camera, new SpectralReference.WhiteReference(reader.CaptureFramesInMemory(camera, 5)));
    }

    private sealed class Client : IDisposable
    {
        private readonly TcpClient _tcp;
        private readonly StreamReader _reader;
        private readonly StreamWriter _writer;

        public Client(int port)
        {
            _tcp = new TcpClient("127.0.0.1", port);
            _reader = new StreamReader(_tcp.GetStream());
            _writer = new StreamWriter(_tcp.GetStream()) { AutoFlush = true };
            _tcp.ReceiveTimeout = 30000;
        }

        public JObject Send(string json)
        {
            _writer.WriteLine(json);
            return Read();
        }

        public JObject Read() => JObject.Parse(_reader.ReadLine());

        public void Dispose() => _tcp.Dispose();
    }

    [Fact]
    public void Runtime_GetsAndSetsCameraPropertiesAndRefusesAnUnlicensedWorkflow()
    {
        using var runtime = StartRuntime();
        using var commands = new Client(runtime.CommandPort);

        var properties = commands.Send("""{"Id":1,"Command":"GetProperty"}""");
        Assert.Equal(1, (int)properties["Id"]);
        Assert.True((bool)properties["Success"]);
        Assert.Equal(320, (int)properties["Result"]["ImageWidth"]);

        var set = commands.Send("""{"Id":2,"Command":"SetProperty","Name":"IntegrationTime","Value":"1500"}""");
        Assert.True((bool)set["Success"]);
        Assert.Equal(1500, (float)commands.Send("""{"Id":3,"Command":"GetProperty","Name":"IntegrationTime"}""")["Result"]);

        var devices = commands.Send("""{"Id":4,"Command":"GetAvailableDevices","DeviceName":"BaslerCamera"}""");
        Assert.Single((JArray)devices["Result"]);

        // No licence file is installed, so a client's workflow is refused.
        var load = commands.Send("""{"Id":5,"Command":"LoadWorkflow","FilePath":"workflow.xml"}""");
        Assert.False((bool)load["Success"]);
        Assert.Equal(1002, (int)load["Error"]["Code"]);
        Assert.Equal("InvalidLicense", (string)load["Error"]["Name"]);

        // Taking references needs the licence too.
        Assert.Equal(1002, (int)commands.Send("""{"Id":6,"Command":"TakeDarkReference"}""")["Error"]["Code"]);

        // Nothing to predict with.
        Assert.Equal(1010, (int)commands.Send("""{"Id":7,"Command":"StartPrediction"}""")["Error"]["Code"]);

        var unknown = commands.Send("""{"Id":8,"Command":"Fly"}""");
        Assert.Equal(1000, (int)unknown["Error"]["Code"]);
    }

    [Fact]
    public void Runtime_SetsTheWorkspacesReferencesAndSendsFoundObjectsAsEvents()
    {
        using var runtime = StartRuntime();
        using var commands = new Client(runtime.CommandPort);
        using var events = new Client(runtime.EventPort);

        // Behind the licence check, as the desktop's own workflows are; the load sets the workspace's references.
        WriteReferences(runtime);
        var camera = runtime.GetCamera(0);
        Assert.Equal("Frames", runtime.LoadWorkflow("workflow.xml", new WorkflowInfo(camera, new LoadWorkflowCommand()) { Source = "Breeze" }));
        Assert.True((bool)commands.Send("""{"Id":3,"Command":"StartPrediction","FrameCount":25}""")["Success"]);

        // The dark reference is valid for 0.02 minutes, so it is reported outdated soon after.
        var found = new List<JObject>();
        var outdated = false;
        while (found.Count < 2 || !outdated)
        {
            var message = events.Read();
            outdated |= (int)message["Code"] == 2001 && (string)message["Message"] == "0";
            if ((string)message["Name"] == "PredictionObject" && found.Count < 2)
            {
                Assert.Equal(4000, (int)message["Code"]);
                found.Add(JObject.Parse((string)message["Message"]));
            }
        }

        // FramesSegmentation cuts an object every 10 frames; lines count the camera's frame numbers.
        Assert.All(found, o => Assert.Equal(10, (long)o["EndLine"] - (long)o["StartLine"]));
        Assert.Equal((long)found[0]["EndLine"], (long)found[1]["StartLine"]);
        Assert.Equal((long)found[0]["StartLine"], (long)found[0]["Descriptors"][0]);
        Assert.True((bool)commands.Send("""{"Id":4,"Command":"StopPrediction"}""")["Success"]);
    }

    /// <summary>
    /// While predicting, a workflow's reference actions take references from the running capture: the white
    /// one from the object's bright frames, written into the workspace; the dark one is refused without a licence.
    /// </summary>
    [Fact]
    public void Runtime_ReferenceActionsTakeReferencesWhilePredicting()
    {
        using var runtime = StartRuntime();
        using var commands = new Client(runtime.CommandPort);
        using var events = new Client(runtime.EventPort);
        var workflow = Path.Combine(runtime.WorkspacePath, "workflow.xml");
        File.WriteAllText(workflow, File.ReadAllText(workflow).Replace("""<function type="Object" id="end" alias="End" index="1"/>""",
            """<function type="WhiteReferenceAction" id="white"><param name="percent">1</param></function><function type="DarkReferenceAction" id="dark"/>"""));

        WriteReferences(runtime);
        runtime.LoadWorkflow("workflow.xml", new WorkflowInfo(runtime.GetCamera(0), new LoadWorkflowCommand()) { Source = "Breeze" });
        Assert.True((bool)commands.Send("""{"Id":3,"Command":"StartPrediction"}""")["Success"]);

        JObject error;
        do error = events.Read(); while ((string)error["Name"] != "GeneralError");
        Assert.Contains("licen", (string)error["Message"], StringComparison.OrdinalIgnoreCase);
        var white = new WorkspacePath(runtime.WorkspacePath).GetReferenceFilePath(SpectralReference.ReferenceType.White);
        Assert.True(SpinWait.SpinUntil(() => Directory.GetFiles(white, "*.raw").Length > 1, 10000));
        var reference = new SpectralReference.WhiteReference(Directory.GetFiles(white, "*.raw").Max());
        Assert.Equal(10, reference.ReadFrames().Count);
        Assert.True((bool)commands.Send("""{"Id":4,"Command":"StopPrediction"}""")["Success"]);
    }

    [Fact]
    public void Runtime_CombinesSeveralConfiguredCamerasIntoOne()
    {
        using var runtime = StartRuntime($"""<cameras selected="Basler" mode="Parallel">{Basler}</cameras><cameras2 selected="Basler">{Basler}</cameras2>""");
        using var commands = new Client(runtime.CommandPort);

        // Without a camera id the commands go to the combined camera: the two lines side by side.
        var properties = commands.Send("""{"Id":1,"Command":"GetProperty"}""")["Result"];
        Assert.Equal(640, (int)properties["ImageWidth"]);
        Assert.Equal(320, (int)commands.Send("""{"Id":2,"Command":"GetProperty","CameraId":1,"Name":"ImageWidth"}""")["Result"]);
    }
}
