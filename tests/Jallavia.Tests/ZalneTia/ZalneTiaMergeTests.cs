/*
 * Checks ZalneTiaMerge.Merge against measurements built in a temporary folder: a profiler whose
 * profile file holds only its header, VNIR and SWIR scans written as ENVI uint16 images with white
 * references, and an LWIR scan carrying Telops cubes. The merge runs three times (all cameras,
 * SWIR without VNIR, SWIR with LWIR), and each output's header is read back for size and band
 * order. The full merge's pixel values are also checked. TMPDIR is redirected only around the LWIR
 * merge, so the test can see that the merge's temporary folder is gone.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.Util;
using Jallavia.Hardware.ZalneTia;
using Xunit;

namespace Jallavia.Tests.ZalneTia;

public class ZalneTiaMergeTests
{
    /// <summary>Writes an ENVI BIL uint16 image whose value is given per (line, band, pixel).</summary>
    private static void WriteEnvi(string file, int samples, int lines, double[] wavelengths, Func<int, int, int, ushort> value)
    {
        var data = new ushort[samples * lines * wavelengths.Length];
        for (var l = 0; l < lines; l++)
        for (var b = 0; b < wavelengths.Length; b++)
        for (var p = 0; p < samples; p++)
            data[(l * wavelengths.Length + b) * samples + p] = value(l, b, p);
        // The ushorts are written in the machine's byte order, which the header declares as
        // little-endian (byte order = 0); data type 12 is ENVI's unsigned 16-bit.
        File.WriteAllBytes(file, MemoryMarshal.AsBytes(data.AsSpan()).ToArray());
        // Wavelengths are written with the invariant culture so the header keeps dots as decimal
        // separators in any locale.
        File.WriteAllText(Path.ChangeExtension(file, ".hdr"),
            $"ENVI\nsamples = {samples}\nlines = {lines}\nbands = {wavelengths.Length}\nheader offset = 0\ndata type = 12\ninterleave = bil\nbyte order = 0\n" +
            "wavelength = {" + string.Join(", ", wavelengths.Select(w => w.ToString(CultureInfo.InvariantCulture))) + "}\n");
    }

    private static Measurement Camera(RtWorkflow workflow, string root, string name, string type, int samples, double[] wavelengths, int value)
    {
        var folder = Directory.CreateDirectory(Path.Combine(root, name)).FullName;
        // Six image lines at value * (band + 1) against two reference lines at twice that, so
        // every band's image is exactly half its white reference.
        WriteEnvi(Path.Combine(folder, "measurement.raw"), samples, 6, wavelengths, (l, b, p) => (ushort)(value * (b + 1)));
        WriteEnvi(Path.Combine(folder, "whiteref_measurement.raw"), samples, 2, wavelengths, (l, b, p) => (ushort)(2 * value * (b + 1)));
        var measurement = new Measurement(workflow, folder);
        measurement.MetaDataProperties.Add("CameraName", "ZalneTia SDK");
        measurement.MetaDataProperties.Add("Type", type);
        return measurement;
    }

    /// <summary>Writes a Telops cube (.sc) of 6 lines of 2 bands x 4 pixels, all of one radiance.</summary>
    private static void WriteCube(string file, float radiance)
    {
        using var writer = new BinaryWriter(File.Create(file));
        writer.Write("ZTSC"u8);
        writer.Write(1);
        writer.Write(0L);
        // Lines, pixels and bands: 6 * 4 * 2 = 48 radiance floats follow the two wavelengths.
        foreach (var size in new uint[] { 6, 4, 2 }) writer.Write(size);
        foreach (var wavelength in new[] { 9000.0, 10000.0 }) writer.Write(wavelength);
        for (var i = 0; i < 6 * 4 * 2; i++) writer.Write(radiance);
    }

    [Fact]
    public void Merge_JoinsVnirAndSwirIntoOneReflectanceCubeOnTheSwirGrid()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var workflow = new RtWorkflow();
        var profiler = new Measurement(workflow, Directory.CreateDirectory(Path.Combine(root, "profiler")).FullName);
        // 60 bytes is the size of a profile header with no profiles after it.
        File.WriteAllBytes(Path.Combine(profiler.Folder, "profile.bin"), new byte[60]);
        profiler.MetaDataProperties.Add("CameraName", "ZalneTia Line Profiler");
        // Recorded elsewhere; the merge looks for the file name in the measurement's folder.
        profiler.MetaDataProperties.Add("SourceFile1", "/recorded/elsewhere/profile.bin");
        var vnir = Camera(workflow, root, "vnir", "ZalneTia_VNIR_1800", 8, [450, 550, 650], 100);
        var swir = Camera(workflow, root, "swir", "ZalneTia_SWIR_640", 4, [1200, 1800], 400);
        swir.MetaDataProperties.Add("FieldOfView", 120f);
        swir.MetaDataProperties.Add("MeasurementTargetNameAtRecording", "core 7");
        var output = Path.Combine(root, "merged");

        // SWIR is passed before VNIR, yet VNIR's bands come first in the result, so band order
        // does not follow the list order.
        ZalneTiaMerge.Merge(BreezeProgressImpl.CreateEmpty(), workflow, [profiler, swir, vnir], output);

        var merged = new Measurement(workflow, output);
        var header = merged.RawFile.ReadHeader();
        Assert.Equal(4, header.LineWidth!.Value);
        Assert.Equal(6, header.FrameCount.Value);
        // VNIR's bands first, then SWIR's, on SWIR's 4 pixels and 6 lines.
        Assert.Equal([450.0, 550.0, 650.0, 1200.0, 1800.0], header.BandNames.Select(s => double.Parse(s, CultureInfo.InvariantCulture)));
        // Each camera's image is half its white reference; the shipped panel reflects 0.99.
        var values = MemoryMarshal.Cast<byte, float>(File.ReadAllBytes(Path.Combine(output, "measurement.raw"))).ToArray();
        // 4 pixels * 6 lines * 5 bands = 120 floats.
        Assert.Equal(4 * 6 * 5, values.Length);
        // 0.5 of the white reference times the panel's 0.99 gives 0.495.
        Assert.All(values, v => Assert.Equal(0.495f, v, 4));

        // VNIR is optional: without it the result holds SWIR's bands alone.
        var swirOnly = Path.Combine(root, "swir-only");
        ZalneTiaMerge.Merge(BreezeProgressImpl.CreateEmpty(), workflow, [profiler, swir], swirOnly);
        Assert.Equal(["1200", "1800"], new Measurement(workflow, swirOnly).RawFile.ReadHeader().BandNames);

        // An LWIR scan is converted to reflectance in a temporary folder, which goes once the merge is done.
        var lwir = new Measurement(workflow, Directory.CreateDirectory(Path.Combine(root, "lwir")).FullName);
        lwir.MetaDataProperties.Add("CameraName", "ZalneTia Telops");
        lwir.MetaDataProperties.Add("Type", "Telops_LWIR");
        // The recording itself; its bands place the LWIR thumbnail in the merged spectrum.
        WriteEnvi(Path.Combine(lwir.Folder, "measurement.raw"), 4, 6, [9000, 10000], (l, b, p) => 1);
        // The recording's 150 sits halfway between the low references' 100 and the high
        // references' 200.
        foreach (var (key, radiance) in new[] { ("SourceFile1", 150f), ("High1", 200f), ("High2", 200f), ("Low1", 100f), ("Low2", 100f) })
        {
            WriteCube(Path.Combine(lwir.Folder, key + ".sc"), radiance);
            // The metadata holds bare file names, found in the measurement's folder.
            lwir.MetaDataProperties.Add(key, key + ".sc");
        }
        var temp = Directory.CreateTempSubdirectory().FullName;
        var oldTemp = Environment.GetEnvironmentVariable("TMPDIR");
        Environment.SetEnvironmentVariable("TMPDIR", temp);
        var withLwir = Path.Combine(root, "with-lwir");
        // The finally restores TMPDIR even when the merge throws, so later tests keep their own
        // temporary directory.
        try { ZalneTiaMerge.Merge(BreezeProgressImpl.CreateEmpty(), workflow, [profiler, swir, lwir], withLwir); }
        finally { Environment.SetEnvironmentVariable("TMPDIR", oldTemp); }
        // LWIR's bands follow SWIR's.
        Assert.Equal(["1200", "1800", "9000", "10000"], new Measurement(workflow, withLwir).RawFile.ReadHeader().BandNames);
        Assert.Empty(Directory.GetFileSystemEntries(temp));
    }
}
