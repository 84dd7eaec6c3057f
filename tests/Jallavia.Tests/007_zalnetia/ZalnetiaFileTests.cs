using zalnetia;
using Xunit;

namespace Jallavia.Tests.Zalnetia;

public class ZalnetiaFileTests
{
    [Fact]
    public void FileWriter_WritesCameraHeaderAndFloatFrames_FileReaderReadsThemBack()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllLines(Path.Combine(dir, "swir.set"),
            ["id=SWIR_640", "serial=4711", "spatial=6", "spectral=4", "wavelength_start=1000", "wavelength_end=2500"]);
        using var manager = new CameraManager();
        Assert.True(manager.readSettingsFromPath(dir));
        Assert.True(manager.detectCameras(false));
        var camera = manager.getCameraByIndex(0);
        Assert.Equal(ReturnCode.OK, camera.setIntegrationTime(4000));

        var file = Path.Combine(dir, "cube.raw");
        var frames = Enumerable.Range(0, 3).Select(f => Enumerable.Range(0, 24).Select(i => f * 100 + i * 0.5f).ToArray()).ToArray();
        using (var writer = new FileWriter())
        {
            Assert.True(writer.open(file));
            Assert.True(writer.writeHeader(camera, "core 17"));
            // A frame of the wrong size is refused and not counted.
            Assert.False(writer.writeFloatImage(new float[5], 5));
            foreach (var frame in frames) Assert.True(writer.writeFloatImage(frame, (uint)frame.Length));
            Assert.True(writer.writeFramesSkippedAtStart(2));
            Assert.True(writer.writeStartTemperature(21.5));
            Assert.True(writer.close());
        }

        using var reader = new FileReader();
        Assert.True(reader.open(file));
        Assert.Equal(3u, reader.getImageCount());
        Assert.Equal(6u, reader.getSpatialSize());
        Assert.Equal(4u, reader.getSpectralSize());
        Assert.Equal(4000u, reader.getIntegrationTime());
        Assert.Equal(2u, reader.getFramesSkippedAtStart());
        Assert.Equal(21.5, reader.getTemperatureAtStart());
        Assert.Equal("core 17", reader.getPropertyValue("comment"));
        Assert.Equal("4711", reader.getPropertyValue("serialNumber"));
        using (var wavelengths = reader.getCalibrationMatrix(calib_matrix_e.CALIB_MATRIX_SPECTRAL_CALIB))
        {
            Assert.Equal([1000.0, 1500.0, 2000.0, 2500.0], wavelengths.getList().ToArray());
        }

        for (uint i = 0; i < 3; i++)
        {
            using var image = reader.getFloatImage(i);
            var values = new float[image.size];
            image.copyToDestination(values);
            Assert.Equal(frames[i], values);
        }

        // The frames are float, so the 16-bit accessor has nothing to give.
        using var asShort = reader.getImage(0);
        Assert.Equal(0u, asShort.size);
    }
}
