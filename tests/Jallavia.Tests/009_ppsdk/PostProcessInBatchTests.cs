using System.Globalization;
using System.Runtime.InteropServices;
using ppsdk;
using Xunit;

namespace Jallavia.Tests.Ppsdk;

public class PostProcessInBatchTests
{
    /// <summary>Writes an ENVI BIL uint16 image whose value is given per (line, band, pixel).</summary>
    internal static void WriteEnvi(string file, int samples, int lines, double[] wavelengths, Func<int, int, int, ushort> value)
    {
        var data = new ushort[samples * lines * wavelengths.Length];
        for (var l = 0; l < lines; l++)
        for (var b = 0; b < wavelengths.Length; b++)
        for (var p = 0; p < samples; p++)
            data[(l * wavelengths.Length + b) * samples + p] = value(l, b, p);
        File.WriteAllBytes(file, MemoryMarshal.AsBytes(data.AsSpan()).ToArray());
        File.WriteAllText(Path.ChangeExtension(file, ".hdr"),
            $"ENVI\nsamples = {samples}\nlines = {lines}\nbands = {wavelengths.Length}\nheader offset = 0\ndata type = 12\ninterleave = bil\nbyte order = 0\n" +
            "wavelength = {" + string.Join(", ", wavelengths.Select(w => w.ToString(CultureInfo.InvariantCulture))) + "}\n");
    }

    [Fact]
    public void Batch_MergesTwoCamerasAsReflectanceOnThePrimaryGrid()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        string F(string name) => Path.Combine(dir, name);
        File.WriteAllText(F("ppsdk_parameters.json"), "{}");
        File.WriteAllText(F("calibration.json"), "{}");
        File.WriteAllText(F("profile.bin"), "");
        File.WriteAllLines(F("panel.txt"), ["400 0.5", "2500 0.5"]);
        // VNIR: 4 pixels x 3 lines x 2 bands; SWIR (primary): 2 pixels x 3 lines x 1 band.
        WriteEnvi(F("vnir.raw"), 4, 3, [500, 600], (l, b, p) => (ushort)(100 * (b + 1)));
        WriteEnvi(F("whiteref_vnir.raw"), 4, 2, [500, 600], (l, b, p) => (ushort)(200 * (b + 1)));
        WriteEnvi(F("swir.raw"), 2, 3, [1500], (l, b, p) => (ushort)(10 + l));
        WriteEnvi(F("whiteref_swir.raw"), 2, 2, [1500], (l, b, p) => (ushort)(100 + 100 * l));

        using var pp = new PostProcessInBatch();
        pp.setConfigFile(F("ppsdk_parameters.json"), out var rc);
        Assert.Equal((int)ReturnCode_e.ZALNETIA_PPSDK_OK, rc);
        foreach (var (id, image) in new[] { ("VNIR", "vnir"), ("SWIR", "swir") })
        {
            using var input = new ProcessingInputsLegacy_t
            {
                image_file = F(image + ".raw"), reflectance_target_file = F("whiteref_" + image + ".raw"),
                reference_reflectance_file = F("panel.txt"), start_frame_reflectance_target = 0, end_frame_reflectance_target = 1
            };
            pp.addProcessingInputs(id, input, out rc);
            Assert.Equal((int)ReturnCode_e.ZALNETIA_PPSDK_OK, rc);
        }

        pp.setToPixelCorrespondenceDLL(F("calibration.json"), F("profile.bin"), F("swir.raw"));
        using var info = pp.initializeAll(out rc);
        Assert.Equal((int)ReturnCode_e.ZALNETIA_PPSDK_OK, rc);
        Assert.Equal((2u, 3u, 3u), (info.spatial_size, info.spectral_size, info.number_of_frames));
        Assert.Equal(ReturnCode_e.ZALNETIA_PPSDK_OK, pp.startProcessImages(F("merged.raw")));
        Assert.Equal(ReturnCode_e.ZALNETIA_PPSDK_OK, pp.wait());
        Assert.Equal(3u, pp.getProcessedFrameCount());

        var merged = MemoryMarshal.Cast<byte, float>(File.ReadAllBytes(F("merged.raw"))).ToArray();
        Assert.Equal(2 * 3 * 3, merged.Length);
        for (var l = 0; l < 3; l++)
        {
            // VNIR is image / white (mean of its two target lines) x panel 0.5 = 0.25 in both
            // bands; SWIR (10 + l) / 150 x 0.5.
            Assert.Equal([0.25f, 0.25f, 0.25f, 0.25f], merged[(l * 6)..(l * 6 + 4)]);
            Assert.All(merged[(l * 6 + 4)..(l * 6 + 6)], v => Assert.Equal((10 + l) / 300f, v, 5));
        }
        Assert.Contains("wavelength = {500, 600, 1500}", File.ReadAllText(F("merged.hdr")));
    }
}
