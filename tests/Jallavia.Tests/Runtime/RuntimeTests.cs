using System.Globalization;
using System.Net;
using System.Net.Sockets;
using Jallavia.Breeze.Api;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.Settings;
using Jallavia.Breeze.Api.Util.Measure;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Breeze.Client.Core.Commands;
using Jallavia.Breeze.Runtime;
using Jallavia.Hardware.Device.Devices.Cameras;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Jallavia.Tests.Runtime;

/// <summary>
/// The runtime on a workspace with the Basler stand-in camera, driven over its command and event
/// ports as a client would.
/// </summary>
[Collection("BreezeWorkflow")]
public partial class RuntimeTests
{
    internal const string Basler = """<Basler><type>Basler Emulation - 21000001</type><fieldOfView>100</fieldOfView><rgbBands>30;20;10</rgbBands><binningSpatial>4</binningSpatial><binningSpectral>16</binningSpectral></Basler>""";

    /// <summary>
    /// The runtime started on a new workspace with the cameras elements given; the driver tests
    /// start their cameras through it too.
    /// </summary>
    internal static BreezeRuntime StartRuntime(string cameras = $"""<cameras selected="Basler">{Basler}</cameras>""")
    {
        var runtime = new BreezeRuntime(new WorkspacePath(Workspace(cameras)));
        runtime.Start();
        return runtime;
    }

    private static string Workspace(string cameras = $"""<cameras selected="Basler">{Basler}</cameras>""", int commandPort = 0)
    {
        var folder = Directory.CreateTempSubdirectory("breeze-ws").FullName;
        File.WriteAllText(Path.Combine(folder, "BreezeProperties.xml"), $"""
            <root>
              <server><commandPort>{commandPort}</commandPort><eventPort>0</eventPort></server>
              <measurement><darkReferenceFrames>5</darkReferenceFrames><whiteReferenceFrames>5</whiteReferenceFrames><darkReferenceValid>0.02</darkReferenceValid></measurement>
              {cameras}
            </root>
            """);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Frames.xml"), Path.Combine(folder, "workflow.xml"));
        return folder;
    }

    /// <summary>
    /// Reference files of the camera in the workspace, as a licensed capture leaves them: five frames of the
    /// camera each, or a dark of zeros.
    /// </summary>
    private static void WriteReferences(BreezeRuntime runtime, int cameraId = 0, bool zeroDark = false)
    {
        var camera = runtime.GetCamera(cameraId);
        var workspace = new WorkspacePath(runtime.WorkspacePath);
        var reader = new CameraReader();
        workspace.WriteReferenceToFile(camera, zeroDark ? SpectralReference.GetZeroDarkFrame(SpectralReference.ReferenceType.Dark, camera)
            : new SpectralReference.DarkReference(reader.CaptureFramesInMemory(camera, 5)));
        workspace.WriteReferenceToFile(camera, new SpectralReference.WhiteReference(reader.CaptureFramesInMemory(camera, 5)));
    }

    /// <summary>
    /// A port on the loopback address that nothing listens on now.
    /// </summary>
    internal static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Loads the workflow for the camera behind the licence check, as the desktop's own workflows are.
    /// </summary>
    private static string Load(BreezeRuntime runtime, ICamera camera, LoadWorkflowCommand command = null, string file = "workflow.xml") =>
        runtime.LoadWorkflow(file, new WorkflowInfo(camera, command ?? new LoadWorkflowCommand()) { Source = "Breeze" });

    /// <summary>
    /// The next found object among the events.
    /// </summary>
    private static JObject NextObject(Client events) => JObject.Parse((string)events.Next("PredictionObject")["Message"]);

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
            _tcp.ReceiveTimeout = 120000; // a training answers only when it is done, which takes over 30 s on a loaded machine
        }

        public JObject Send(string json)
        {
            _writer.WriteLine(json);
            return Read();
        }

        public JObject Read() => JObject.Parse(_reader.ReadLine());

        /// <summary>
        /// The next event of that name; the others before it are passed over.
        /// </summary>
        public JObject Next(string name)
        {
            JObject message;
            do message = Read(); while ((string)message["Name"] != name);
            return message;
        }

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

        // A property the camera refuses is answered with the camera's own reason.
        var refused = commands.Send("""{"Id":9,"Command":"SetProperty","Name":"SpectralROI","Value":"0;10"}""");
        Assert.Equal(new NotSupportedException().Message, (string)refused["Error"]["Message"]);
    }

    [Fact]
    public void Runtime_SetsTheWorkspacesReferencesAndSendsFoundObjectsAsEvents()
    {
        using var runtime = StartRuntime();
        using var commands = new Client(runtime.CommandPort);
        using var events = new Client(runtime.EventPort);

        // Behind the licence check, as the desktop's own workflows are; the load sets the workspace's references.
        WriteReferences(runtime);
        Assert.Equal("Frames", Load(runtime, runtime.GetCamera(0)));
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
        Load(runtime, runtime.GetCamera(0));
        Assert.True((bool)commands.Send("""{"Id":3,"Command":"StartPrediction"}""")["Success"]);

        var error = events.Next("GeneralError");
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

    /// <summary>
    /// In SeparateFiles mode each camera predicts on its own: the first without an id, the other by its id.
    /// </summary>
    [Fact]
    public void Runtime_PredictsOnEachCameraOfSeparateFiles()
    {
        using var runtime = StartRuntime($"""<cameras selected="Basler" mode="SeparateFiles">{Basler}</cameras><cameras2 selected="Basler">{Basler}</cameras2>""");
        using var commands = new Client(runtime.CommandPort);
        using var events = new Client(runtime.EventPort);
        WriteReferences(runtime);
        WriteReferences(runtime, 1);
        Load(runtime, runtime.GetCamera(0));
        Load(runtime, runtime.GetCamera(1));

        Assert.True((bool)commands.Send("""{"Id":1,"Command":"StartPrediction","FrameCount":25}""")["Success"]);
        Assert.True((bool)commands.Send("""{"Id":2,"Command":"StartPrediction","CameraId":1,"FrameCount":25}""")["Success"]);
        var cameras = new HashSet<int>();
        while (cameras.Count < 2)
            cameras.Add((int)NextObject(events)["CameraId"]);
    }

    /// <summary>
    /// The program's start as the service host calls it: an absolute workspace path, then the host's own switch.
    /// </summary>
    [Fact]
    public void Program_StartsTheRuntimeOnAnAbsoluteWorkspacePath()
    {
        var port = FreePort();
        using var stop = new CancellationTokenSource();
        var main = Task.Run(() => Program.Main([Workspace(commandPort: port), "/SERVICE"], stop.Token));

        // A failed start (no workspace taken) throws from the wait.
        Client commands = null;
        while (commands == null && !main.Wait(100))
            try { commands = new Client(port); } catch (SocketException) { }
        using (commands)
            Assert.Equal(320, (int)commands.Send("""{"Id":1,"Command":"GetProperty","Name":"ImageWidth"}""")["Result"]);
        stop.Cancel();
        main.Wait();
    }

    /// <summary>
    /// A workflow loaded with a group folder saves each measurement there with its raw file, image and xml. The
    /// measurement open when the capture ends holds the camera's frames only.
    /// </summary>
    [Fact]
    public void Runtime_SavesMeasurementsIntoTheGroupFolder()
    {
        using var runtime = StartRuntime();
        using var commands = new Client(runtime.CommandPort);
        WriteReferences(runtime);
        Load(runtime, runtime.GetCamera(0), new LoadWorkflowCommand { GroupFolder = "Group", SaveData = true });
        Assert.True((bool)commands.Send("""{"Id":1,"Command":"StartPrediction","FrameCount":25}""")["Success"]);

        // FramesSegmentation ends a measurement every 10 frames; the capture's end closes the third.
        var group = Path.Combine(runtime.WorkspacePath, "Group");
        Assert.True(SpinWait.SpinUntil(() => File.Exists(Path.Combine(group, "M0003", "measurement.png")), 30000));
        foreach (var (name, count) in new[] { ("M0001", 10), ("M0002", 10), ("M0003", 5) })
        {
            Assert.True(File.Exists(Path.Combine(group, name, "measurement.xml")));
            var frames = new RawFile(Path.Combine(group, name, "measurement.raw")).ReadFrames();
            Assert.Equal(count, frames.Count);
            Assert.All(frames, frame => Assert.Contains(frame.ToByteArray(), b => b != 0));
        }
    }

    private static string ModelWorkflow(string model) => $"""
        <breezeapi name="Model" id="wf-model-1" sourceversion="1.0.0">
          <settings><referenceConvertTo maxSaturatedBand="0">Reflectance</referenceConvertTo></settings>
          <graph type="evaluation">
            <function type="None">
              <function type="FramesSegmentation" id="seg1">
                <param name="frames">10</param>
                <param name="gap">0</param>
                <function type="PlsClassification" id="kind"><param name="analyse">onnx1</param><param name="pixel">false</param></function>
              </function>
            </function>
          </graph>
          <analyse id="onnx1" name="Kind" method="ClassificationRuntime">
            <variables><qualitative name="Kind" id="kind"><class name="One" color="#ffffff"/><class name="Zero" color="#000000"/></qualitative></variables>
            <models variables="256" variableIndex="0,1,2">
              <model name="Kind">
                <module name="Base" type="model">
                  <parameter name="Model" type="string">{model}</parameter>
                  <parameter name="ConfidenceLevel" type="value">0</parameter>
                </module>
              </model>
            </models>
          </analyse>
        </breezeapi>
        """;

    /// <summary>
    /// A workspace without a camera lists devices and trains. Two trainings into one path (the larger model first)
    /// leave a model that predicts; a workflow converting to reflectance hands it reflectance, not absorbance.
    /// </summary>
    [Fact]
    public void Runtime_TrainsAModelThatAReflectanceWorkflowFeedsWithReflectance()
    {
        string model;
        using (var trainer = StartRuntime(""))
        using (var commands = new Client(trainer.CommandPort))
        {
            Assert.Single((JArray)commands.Send("""{"Id":1,"Command":"GetAvailableDevices","DeviceName":"BaslerCamera"}""")["Result"]);
            model = Path.Combine(trainer.WorkspacePath, "model.onnx");
            // Label 1 has features about 1, label 2 about 0, further labels 0.3, 0.6, ...
            foreach (var (features, labels) in new[] { (30, 3), (3, 2) })
            {
                var random = new Random(labels);
                var data = Path.Combine(trainer.WorkspacePath, $"train{labels}.csv");
                File.WriteAllLines(data, Enumerable.Range(0, 60).Select(i => i % labels + 1).Select(label => label + ";" + string.Join(";",
                    Enumerable.Range(0, features).Select(_ => ((label == 1 ? 1 : (label - 2) * 0.3) + random.NextDouble() * 0.1 - 0.05).ToString(CultureInfo.InvariantCulture)))));
                var train = new JObject
                {
                    ["Id"] = labels, ["Command"] = "Train", ["DataFile"] = data, ["TestDataFile"] = data, ["ModelFilePath"] = model, ["Type"] = "Classification",
                    ["Method"] = "SdcaMaximumEntropy", ["Metric"] = "MicroAccuracy", ["NumberOfFolds"] = 3, ["TopK"] = 1, ["Time"] = 30
                };
                // The result is null when the written model does not load.
                Assert.True(commands.Send(train.ToString(Newtonsoft.Json.Formatting.None))["Result"].HasValues);
            }
        }

        // Over a dark of zeros and a white reference of the same ramp the camera's frames have a reflectance of
        // about 1 (absorbance about 0).
        using var runtime = StartRuntime();
        using var events = new Client(runtime.EventPort);
        using var predict = new Client(runtime.CommandPort);
        WriteReferences(runtime, zeroDark: true);
        File.WriteAllText(Path.Combine(runtime.WorkspacePath, "model.xml"), ModelWorkflow(Convert.ToBase64String(File.ReadAllBytes(model))));
        Load(runtime, runtime.GetCamera(0), file: "model.xml");
        Assert.True((bool)predict.Send("""{"Id":1,"Command":"StartPrediction","FrameCount":25}""")["Success"]);
        // The label of features about 1; absorbance would give label 2.
        Assert.Equal(1f, (float)NextObject(events)["Descriptors"][0]);
    }
}
