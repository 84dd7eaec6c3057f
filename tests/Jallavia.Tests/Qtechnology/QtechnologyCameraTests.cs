/*
 * Tests the camera driver against a local camera server that one collection fixture starts before
 * the first test and disposes after the last. The driver is exercised three ways: directly
 * (listing, setting properties, capturing frames), through the runtime started from a workspace,
 * and through the HTTP client's error path. Expected pixel values come from the server's own
 * PixelValue, so any change to that formula moves every assertion with it.
 */
using Jallavia.Breeze.Api;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Qtechnology;
using Jallavia.Stubs.Qtechnology;
using Jallavia.Tests.Runtime;
using Xunit;

namespace Jallavia.Tests.Qtechnology;

/// <summary>
/// The camera stand-in listens on the fixed ports 5000 and 12345, so every test that uses them
/// belongs to this collection.
/// </summary>
[CollectionDefinition(Name)]
public class QtechnologyStandIn : ICollectionFixture<QtechnologyStandIn>, IDisposable
{
    /// <summary>
    /// The Collection attribute below names this constant, so xUnit runs those tests one after
    /// another and they never contend for the ports.
    /// </summary>
    public const string Name = "Qtechnology camera stand-in (ports 5000, 12345)";

    public QtechnologyCameraServer Server { get; } = new();

    public QtechnologyStandIn() => Server.Start();

    public void Dispose() => Server.Dispose();
}

[Collection(QtechnologyStandIn.Name)]
public class QtechnologyCameraTests
{
    /// <summary>
    /// Builds CommandArgs from key/value pairs; ToDictionary throws if a key repeats.
    /// </summary>
    private static CommandArgs Args(params (string Key, string Value)[] values) =>
        new(values.ToDictionary(v => v.Key, v => v.Value));

    [Fact]
    public void Camera_ListsInitializesAndCapturesFramesMadeFromItsSettings()
    {
        // Listing works without a progress manager.
        Assert.Equal(["Oculus"], QtechnologyCamera.GetAvailableDevices(Args(("Host", "127.0.0.1"))).Select(d => d.Id));

        using var camera = new QtechnologyCamera(null!);
        camera.Initialize(Args(("Host", "127.0.0.1"), ("SkipInitialSaturatedFrameCount", "2"), ("BinningSpectral", "8")));
        // The camera refuses binning 8; the warning reaches the Warnings the runtime reads, and a
        // successful set clears it.
        Assert.Contains("Spectral Binning=", ((ICamera)camera).Warnings);
        // Setting a binning the camera accepts clears the earlier warning.
        camera.BinningSpectral = 1;
        Assert.Equal("", ((ICamera)camera).Warnings);

        camera.FrameRate = 250.5f;
        camera.IntegrationTime = 2000;
        camera.SpectralROI = "1;0;1;1";
        Assert.Equal(250.5f, camera.FrameRate);
        Assert.Equal(2000, camera.IntegrationTime);
        // Only the first four fields are compared, since the property may report more than were
        // set.
        Assert.Equal("1;0;1;1", string.Join(";", camera.SpectralROI.Split(';').Take(4)));
        Assert.Equal("400;420;430", camera.Wavelengths);
        // The flags 1;0;1;1 keep sensor rows 0, 2 and 3, so the height is 3 and three wavelengths
        // are listed.
        Assert.Equal((64, 3, DataSize.Short), (camera.ImageWidth, camera.ImageHeight, camera.DataSize));

        var frames = new List<(long Number, byte[] Data)>();
        camera.Capture(line => frames.Add((line.FrameNumber, line.PixelData.Data.ToArray())), 4, new ManualResetEventSlim());

        // The stream numbers frames from 1; the first two are skipped.
        Assert.Equal([3L, 4, 5, 6], frames.Select(f => f.Number));
        int[] sensorRows = [0, 2, 3];
        foreach (var (number, data) in frames)
        {
            // 64 columns times 3 rows times 2 bytes per Short sample gives 384 bytes.
            Assert.Equal(64 * 3 * 2, data.Length);
            // Rows follow one another, so row 1, column 5 is the 16-bit sample at byte (64 + 5) *
            // 2 = 138.
            for (var row = 0; row < 3; row++)
            for (var x = 0; x < 64; x++)
                Assert.Equal(QtechnologyCameraServer.PixelValue(2000, number, x, sensorRows[row]),
                    BitConverter.ToUInt16(data, (row * 64 + x) * 2));
        }
    }

    [Fact]
    public void Runtime_StartsTheCameraFromItsWorkspaceAndReadsItsBandRows()
    {
        using var runtime = RuntimeTests.StartRuntime(
            """<cameras selected="Qtech"><Qtech><hostIp>127.0.0.1</hostIp><integrationTime>3000</integrationTime></Qtech></cameras>""");

        var frame = new CameraReader().CaptureFrames(runtime.GetCamera(0), 1)[0];

        // All 24 sensor rows are bands.
        Assert.Equal((24, 64), (frame.Rows.Value, frame.Columns.Value));
        // The integration time 3000 comes from the workspace, and the frame's own number feeds the
        // expected value.
        foreach (var (band, pixel) in new[] { (2, 5), (17, 40) })
            Assert.Equal(QtechnologyCameraServer.PixelValue(3000, frame.PixelLine.FrameNumber, pixel, band), frame[band, pixel]);
    }

    [Fact]
    public void Client_ErrorStatusIsCarriedByQtechnologyClientException()
    {
        // Talks to the server's HTTP port directly, without the camera driver.
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{QtechnologyCameraServer.HttpPort}") };
        var client = new QtechnologyClient(http);

        // The server answers an exposure of 1 with status 422, which the client raises as this
        // exception.
        var error = Assert.Throws<QtechnologyClientException>(() => client.SetExposure(1));

        Assert.Equal(CodedMessage.QtechnologyError.Code, error.CodedMessage.Code);
        Assert.Contains("StatusCode: UnprocessableEntity (422) - Message: Exposure 1 outside", error.Message);
    }
}
