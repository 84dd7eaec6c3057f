using System.Runtime.InteropServices;
using System.Text.Json;
using Jallavia.Breeze.Api;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.Util;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Devices.Motors;
using Jallavia.Hardware.Device.Util;
using Jallavia.Hardware.ZalneTia;
using Jallavia.Tests.Runtime;
using Xunit;

namespace Jallavia.Tests.ZalneTia;

/// <summary>
/// In the runtime tests' collection: the ZalneTia camera manager and stage manager are shared by the
/// whole process, and the runtime's ZalneTia mover test uses them too.
/// </summary>
[Collection("BreezeWorkflow")]
public class ZalneTiaDriverTests
{
    private static CommandArgs Args(params (string Key, object Value)[] values) =>
        new(values.ToDictionary(v => v.Key, v => v.Value));

    private static List<byte[]> Capture(Camera camera, int frames)
    {
        var lines = new List<byte[]>();
        camera.Capture(line => lines.Add(line.PixelData.Data.ToArray()), frames, new ManualResetEventSlim());
        return lines;
    }

    [Fact]
    public void TelopsCamera_StartsFromItsWorkspaceAndCapturesReflectanceFromItsFourReferences()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var settings = Path.Combine(dir, "telops.cfg");
        File.WriteAllLines(settings, ["cameras=Telops_LWIR", "spatial=4", "lines=3", "spectral=5",
            "wavelength_start=8000", "wavelength_end=12000", "output_dir=" + Path.Combine(dir, "cubes")]);
        using var runtime = RuntimeTests.StartRuntime($"""
            <cameras selected="ZalneTiaTelopsCamera"><ZalneTiaTelopsCamera><type>Telops_LWIR</type>
              <settingsFile>{settings}</settingsFile><frameRate>10</frameRate></ZalneTiaTelopsCamera></cameras>
            """);
        var camera = (ZalneTiaTelopsCamera)runtime.GetCamera(0);
        Assert.Equal("8000;9000;10000;11000;12000", camera.Wavelengths);

        // Without references the radiance 1000 + 10 * band + pixel + line + 50 * cube, here the first
        // line of the first cube, read through CameraReader.
        var frame = new CameraReader().CaptureFrames(camera, 1)[0];
        Assert.Equal((5, 4), (frame.Rows.Value, frame.Columns.Value));
        Assert.Equal(1, frame.PixelLine.FrameNumber);
        foreach (var (band, pixel) in new[] { (1, 3), (3, 2) })
            Assert.Equal(1000 + 10 * band + pixel, frame[band, pixel]);

        foreach (var target in Enum.GetValues<ZalneTiaTelopsCamera.ReferenceTarget>())
        {
            Assert.True(File.Exists(camera.GetAndUpdateReferences(target, CancellationToken.None)));
        }

        // The cube is converted into a temporary file, which goes once its lines are delivered.
        var temp = Directory.CreateTempSubdirectory().FullName;
        var oldTemp = Environment.GetEnvironmentVariable("TMPDIR");
        Environment.SetEnvironmentVariable("TMPDIR", temp);
        List<byte[]> lines;
        try { lines = Capture(camera, 3); }
        finally { Environment.SetEnvironmentVariable("TMPDIR", oldTemp); }
        Assert.Empty(Directory.GetFiles(temp, "tmp*"));
        Assert.Equal(3, lines.Count);
        // High1/High2 are the next two cubes n and n + 1, Low1/Low2 the two after, each averaged over
        // their lines (mean line 1); the capture is cube n + 4. Without correction maps the
        // reflectance of line k is (M - L) / (H - L) = (200 + k - 126) / (26 - 126), whatever n is.
        for (var k = 0; k < lines.Count; k++)
        {
            var values = MemoryMarshal.Cast<byte, float>(lines[k]).ToArray();
            Assert.Equal(4 * 5, values.Length);
            Assert.All(values, v => Assert.Equal(-(74f + k) / 100f, v, 4));
        }
    }

    [Fact]
    public void LineProfiler_DeliversProfilesAndWritesThemToItsProfileFile()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var settings = Path.Combine(dir, "profiler.cfg");
        File.WriteAllLines(settings, ["id=LP1", "profile_size=10", "profile_rate=500"]);
        using var runtime = RuntimeTests.StartRuntime($"""
            <cameras selected="ZalneTiaLineProfiler"><ZalneTiaLineProfiler><settingsFile>{settings}</settingsFile><frameRate>500</frameRate></ZalneTiaLineProfiler></cameras>
            """);
        var profiler = (ZalneTiaLineProfiler)runtime.GetCamera(0);
        Assert.Equal(10, profiler.ImageWidth);

        var frames = new CameraReader().CaptureFrames(profiler, 3);
        Assert.Equal(3, frames.Count);
        // One band: the height 50 + 0.1 * point + profile number.
        foreach (var frame in frames)
        {
            Assert.Equal((1, 10), (frame.Rows.Value, frame.Columns.Value));
            foreach (var pixel in new[] { 2, 7 })
                Assert.Equal(50f + 0.1f * pixel + frame.PixelLine.FrameNumber, frame[0, pixel], 4);
        }

        // Header: 40 text bytes, version, profile count, points, intensities, profile size; then the profiles.
        var bin = File.ReadAllBytes(profiler.ProfileBinPath);
        Assert.Equal(3u, BitConverter.ToUInt32(bin, 44));
        Assert.Equal(10u, BitConverter.ToUInt32(bin, 48));
        Assert.Equal(60 + 3 * 10 * sizeof(float), bin.Length);
        Assert.Equal(frames[2][0, 9], BitConverter.ToSingle(bin, bin.Length - 4));
    }

    [Fact]
    public void CoreScannerTable_SweepsTheProfilerFromItsLocationAndReturnsItsProfileFile()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(dir, "zalnetia_auxiliary.json"), """
            { "stages": [ { "type": "translation", "id": "T1", "min": 0, "max": 100, "max_speed": 50,
                            "acceleration": 100, "deceleration": 100 } ] }
            """);
        var settings = Path.Combine(dir, "profiler.cfg");
        File.WriteAllLines(settings, ["id=LP1", "profile_size=4", "profile_rate=200"]);
        using var runtime = RuntimeTests.StartRuntime($"""
            <cameras selected="ZalneTiaLineProfiler"><ZalneTiaLineProfiler><settingsFile>{settings}</settingsFile><frameRate>200</frameRate></ZalneTiaLineProfiler></cameras>
            """);
        var profiler = (ZalneTiaLineProfiler)runtime.GetCamera(0);

        using var table = new ZalneTiaCoreScannerTableMotor();
        // cameraIdsInOrder: Sony, Profile, LWIR, MWIR, VNIR, SWIR; only the profiler is connected (id 0).
        table.Initialize(Args(("SetFilePath", dir), ("profilerLocation", 100f), ("lineScannersLocation", 150f),
            ("activeDevices", "Profile"), ("cameraIdsInOrder", "-1;0;-1;-1;-1;-1")));
        var started = new List<int>();
        ManualResetEventSlim StartCamera(MotorDriver.StartCameraArguments args)
        {
            started.Add(args.CameraId);
            var done = new ManualResetEventSlim();
            var capturing = new ManualResetEventSlim();
            Task.Run(() =>
            {
                profiler.Capture(_ => { }, args.FrameCount, capturing);
                done.Set();
            });
            capturing.Wait();
            return done;
        }

        var result = table.Scan(new MotorDriver.ScanDto("Normal", 0, 200, 200, 200, 400, 500, () => { }, () => { },
            new Time.Seconds(10), [0], runtime, StartCamera, BreezeProgressImpl.CreateEmpty(), [5]));

        Assert.Equal([0], started);
        Assert.Equal(MotorDriver.ScanState.Finished, table.State);
        // The sweep runs from the profiler (100 mm) over the length plus the gap to the line
        // scanners (50 mm), plus the 20 mm it takes to stop from 200 mm/s at 1000 mm/s^2.
        Thread.Sleep(50);
        Assert.Equal(370f, table.Position, 1);
        var profileFile = JsonSerializer.Deserialize<Dictionary<string, string>>(result)!["0"];
        Assert.Equal(profiler.ProfileBinPath, profileFile);
        Assert.Equal(5u, BitConverter.ToUInt32(File.ReadAllBytes(profileFile), 44));

        // A scan whose cameras do not include the profiler starts no camera.
        started.Clear();
        Assert.Equal("", table.Scan(new MotorDriver.ScanDto("Normal", 0, 200, 200, 200, 400, 500, () => { }, () => { },
            new Time.Seconds(10), [3], runtime, StartCamera, BreezeProgressImpl.CreateEmpty(), [0])));
        Assert.Empty(started);

        // A move that outlasts its timeout fails, and a scan cancelled while the table drives to its
        // start (at 10 mm/s) ends cancelled, without starting the profiler.
        Assert.Throws<CodedException>(() => table.Move(900, MotorDriveMode.AbsolutePosition, MotorDirection.Positive, 10,
            new Time.MilliSeconds(300)));
        var progress = BreezeProgressImpl.CreateEmpty();
        _ = Task.Delay(300).ContinueWith(_ => progress.Abort());
        Assert.Equal("", table.Scan(new MotorDriver.ScanDto("Normal", 0, 200, 200, 200, 10, 500, () => { }, () => { },
            new Time.Seconds(10), [0], runtime, StartCamera, progress, [5])));
        Assert.Equal(MotorDriver.ScanState.Cancelled, table.State);
        Assert.Empty(started);
    }

    [Fact]
    public void Coordinator_WaitsOnlyForTheSlavesStillRegistered()
    {
        var coordinator = new Coordinator();
        coordinator.RegisterMaster(1);
        coordinator.RegisterSlave(2);
        coordinator.RegisterSlave(3);
        coordinator.UnregisterParticipant(3);

        coordinator.PrepareSequence();
        coordinator.SignalSlaveStart();

        Assert.Equal(1, coordinator.SlaveCount);
        Assert.True(Task.Run(coordinator.WaitForSlaves).Wait(TimeSpan.FromSeconds(5)));
    }

    // The drivers started by the runtime from a workspace, frames read through CameraReader.

    [Fact]
    public void Runtime_StartsTheCameraFromItsWorkspaceAndReadsItsBandRows()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllLines(Path.Combine(dir, "vnir.set"), ["id=VNIR_1800", "serial=11", "spatial=8", "spectral=5"]);
        File.WriteAllLines(Path.Combine(dir, "swir.set"),
            ["id=SWIR_640", "serial=22", "spatial=40", "spectral=12", "lenses=1x;2x", "lens_fov=0.2;0.1", "lens_working_distance=30;60"]);
        Assert.Equal(["SWIR_640", "VNIR_1800"], ZalneTiaCamera.GetAvailableDevices(Args(("SetFilePath", dir))).Select(d => d.Id).Order());
        using var runtime = RuntimeTests.StartRuntime($"""
            <cameras selected="ZalneTia"><ZalneTia><type>SWIR_640</type><setfile>{dir}</setfile><Mode id="1"/><integrationTime>3000</integrationTime></ZalneTia></cameras>
            """);
        var camera = (ZalneTiaCamera)runtime.GetCamera(0);
        Assert.Equal("22", camera.SerialNo);
        // Lens 1: 2 * 60 cm * tan(0.05) in mm.
        Assert.Equal(20 * 60 * Math.Tan(0.05), camera.FieldOfView, 3);

        var frame = new CameraReader().CaptureFrames(camera, 1)[0];

        // The raw option's dark level 100 + pixel + 2 * band + 3 * line + integration time / 100.
        Assert.Equal((12, 40), (frame.Rows.Value, frame.Columns.Value));
        foreach (var (band, pixel) in new[] { (1, 3), (10, 33) })
            Assert.Equal(100 + pixel + 2 * band + 3 * frame.PixelLine.FrameNumber + 30, frame[band, pixel]);
    }
}
