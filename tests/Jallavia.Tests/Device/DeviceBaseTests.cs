using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Util;
using Xunit;

namespace Jallavia.Tests.Device;

public class DeviceBaseTests
{
    [Fact]
    public void CommandArgs_ReadsTypedValuesFromAJsonLine()
    {
        // The command is one JSON object on a single line.
        var args = new CommandArgs("{\"Command\":\"SetProperty\",\"Exposure\":12.5,\"Frames\":40,\"Flip\":true}");

        Assert.Equal("SetProperty", args.GetValue("Command"));
        Assert.Equal(12.5f, args.GetValueFloat("Exposure"));
        Assert.Equal(40, args.GetValueInt("Frames", 0));
        Assert.True(args.GetValueBool("Flip"));
        // A missing key gives the fallback, or the type's default where none is passed.
        Assert.Equal("", args.GetValue("Missing"));
        Assert.False(args.GetValueBool("Missing"));
        Assert.Equal(7, args.GetValueInt("Missing", 7));
        // Assert.Throws wants exactly Exception, not a subtype.
        Assert.Throws<Exception>(() => args.GetValueOrThrowException("Missing"));
    }

    [Fact]
    public void CommandArgs_RejectsBlankLinesAndBadJson()
    {
        Assert.Throws<ArgumentException>(() => new CommandArgs("   "));
        // Bad JSON is reported as a FormatException, not as the parser's own exception.
        var error = Assert.Throws<FormatException>(() => new CommandArgs("{\"Command\": nope}"));
        Assert.Contains("not valid JSON", error.Message);
    }

    [Fact]
    public void WhiteReferenceIntensityList_InterpolatesBothFileFormats()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var pairs = Path.Combine(dir, "target.txt");
        // The first line is text, then "wavelength;value" pairs.
        File.WriteAllLines(pairs, ["Reflectance target", "400;0.9", "500;0.8"]);
        // VTF: a band count, then the bands, then the values, after a leading text line.
        var vtf = Path.Combine(dir, "target.vtf");
        File.WriteAllLines(vtf, ["VTF target", "2", "400", "500", "0.6", "0.4"]);

        // Interpolation is linear: 450 lies halfway, so it gets (0.9 + 0.8) / 2 = 0.85, and in the
        // VTF file (0.6 + 0.4) / 2 = 0.5.
        Assert.Equal([0.9, 0.85, 0.8], Rounded(new WhiteReferenceIntensityList(pairs).Interpolate(["400", "450", "500"])));
        Assert.Equal([0.6, 0.5, 0.4], Rounded(new WhiteReferenceIntensityList(vtf).Interpolate(["400", "450", "500"])));
        // A band name that is not a number cannot be interpolated.
        Assert.Throws<Exception>(() => new WhiteReferenceIntensityList(pairs).Interpolate(["blue"]));
    }

    /// <summary>
    /// Rounding to 4 decimals absorbs float error in the interpolated values.
    /// </summary>
    private static double[] Rounded(float[] values) => values.Select(v => Math.Round(v, 4)).ToArray();

    [Fact]
    public void ZalneTiaHeader_WrittenHeaderParsesBack()
    {
        var header = new ZalneTiaHeader(3, 2, 5) { serialNumber = 1234 };
        header.spectralCalib = [400, 500, 600];

        // Parsing the created bytes must give back the serial number, frame count and calibration.
        var parsed = new ZalneTiaHeader(header.CreateHeader());
        Assert.Equal(1234u, parsed.serialNumber);
        Assert.Equal(5, parsed.numberOfFrames);
        Assert.Equal(header.spectralCalib, parsed.spectralCalib);

        // An extended header that leaves out some classic matrices still reads back.
        header.extensionVersion = 2;
        header.availableMatrices = new byte[32];
        header.availableMatrices[0] = 1;
        header.availableMatrices[6] = 1;
        header.spectral_fwhm = [1, 2, 3];
        parsed = new ZalneTiaHeader(header.CreateHeader());
        Assert.Equal(header.spectralCalib, parsed.spectralCalib);
        Assert.Null(parsed.QE);
        Assert.Equal(header.spectral_fwhm, parsed.spectral_fwhm);
    }
}
