/*
 * Extends the base camera driver with calibration packed into the camera's user-defined integer
 * values. Initialize first runs the base initialization. It then reads an imager selector byte
 * from value 1, float coefficients from values 2 to 4, and the X and Y offsets from value 5. Next
 * it writes the imager's ROI and the offsets to the camera and sets spectral binning. Last, it
 * derives RGB bands from the wavelengths computed by the same quadratic.
 */
using NLog;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Basler;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Jallavia.Hardware.Zennoria;
public class ZennoriaBaslerCamera(IRuntime runtime) : BaslerCamera(runtime), ICameraDevice
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    private int _yOffset;
    private float _a;
    private float _b;
    private float _c;
    private ZennoriaImagerInfo _imagerData;

    public override string GetName => "Zennoria Basler-based";

    public override string GetCameraType => _imagerData.Name;

    public override string Wavelengths
    {
        get {
            int n = ImageHeight;
            int binningRow = BinningSpectral;

            var result = new List<string>();
            for (int i = 0; i < n; i++)
            {
                // The "0.00" format with the invariant culture rounds to two decimals and always
                // uses a dot.
                result.Add(GetWavelengthForChannel(i, binningRow).ToString("0.00", CultureInfo.InvariantCulture));
            }

            return string.Join(';', result);
        }
    }

    private float GetWavelengthForChannel(int bandNumber, int yBinning)
    {
        // Example: offset 10, band 3, binning 2 gives 10 + 6 + 1 - 0.5 = 16.5.
        var centreRow = _yOffset + bandNumber*yBinning + yBinning / 2f - 0.5f;

        return _a*float.Pow(centreRow, 2) + _b*centreRow + _c;
    }

    public static new CameraTypeItem[] GetAvailableDevices(CommandArgs args) 
    {
        return BaslerCamera.GetAvailableDevices(args);
    }

    public override void Initialize(CommandArgs arguments)
    {
        base.Initialize(arguments);

        // The last element of GetBytes is the highest-order byte on little-endian machines, and it
        // selects the imager.
        var buf = BitConverter.GetBytes(GetUserDefinedValue(1));

        byte binningImager = buf[buf.Length-1];
        Logger.Debug("");
        _imagerData = ZennoriaImagerConfiguration.GetBaslerImager(binningImager, SerialNo);

        int aAsInt = GetUserDefinedValue(2);
        // Reinterprets the raw 32-bit pattern as an IEEE single rather than converting its value.
        _a = BitConverter.Int32BitsToSingle(aAsInt);
        
        int bAsInt = GetUserDefinedValue(3);
        _b = BitConverter.Int32BitsToSingle(bAsInt);

        int cAsInt = GetUserDefinedValue(4);
        _c = BitConverter.Int32BitsToSingle(cAsInt);

        byte[] offsetBytes = BitConverter.GetBytes(GetUserDefinedValue(5));
        // Value 5 packs two 16-bit halves: bytes 2–3 hold X and bytes 0–1 hold Y. On
        // little-endian, 0x00200010 gives X = 32 and Y = 16.
        ushort xOffsetUint = BitConverter.ToUInt16(offsetBytes.AsSpan().Slice(2));
        ushort yOffsetUint = BitConverter.ToUInt16(offsetBytes.AsSpan().Slice(0, 2));

        Logger.Info("Setting Zennoria Camera Configuration: " +
                    $"Width={_imagerData.RoiWidth} " +
                    $"Height={_imagerData.RoiHeight} " +
                    $"OffsetX={xOffsetUint} " +
                    $"OffsetY={yOffsetUint} " +
                    $"BinningSpectral={_imagerData.SpectralBinning}");

        _yOffset = yOffsetUint;

        // Set Camera Configuration:
        SetParameterValue(BaslerCameraParameter.Height, _imagerData.RoiHeight);
        SetParameterValue(BaslerCameraParameter.Width, _imagerData.RoiWidth);
        SetParameterValue(BaslerCameraParameter.OffsetX, xOffsetUint);
        SetParameterValue(BaslerCameraParameter.OffsetY, yOffsetUint);

        // Set before the RGB band calculation, which reads BinningSpectral through Wavelengths.
        BinningSpectral = _imagerData.SpectralBinning;

        RgbBands = Jallavia.Breeze.Api.Util.Type.RgbBands.FromDefault(new BandCount(ImageHeight), BandNames.FromSemiColonSeparatedWavelengthList(Wavelengths))
            .ToCommaSeparatedString();
    }
}
