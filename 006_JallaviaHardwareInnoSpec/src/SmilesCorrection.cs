using System;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;

namespace Jallavia.Hardware.InnoSpec;

/// <summary>
/// Straightens the spectral lines of a spectrograph frame ("smile"). The 16 coefficients give the
/// row shift at binned sensor position (X, Y), X spatial and Y spectral:
/// shift(X, Y) = sum over i, j in 0..3 of c[4 i + j] * Y^i * X^j.
/// Row y of the corrected frame is read from row y + shift of the raw frame, interpolated
/// linearly and held at the frame's edges. The corrected frame lists the rows from the last to the
/// first, the order in which InnoSpecPhotonFocusCamera names the wavelengths in config mode.
/// </summary>
public class SmilesCorrection
{
    private readonly double[] _coefficients;
    private int _width;
    private int _height;
    private int[] _lowerRow;
    private float[] _fraction;

    public SmilesCorrection(double[] coefficients, int width, int height)
    {
        if (coefficients.Length < 16)
            throw new ArgumentException("Smile correction needs 16 coefficients", nameof(coefficients));
        _coefficients = coefficients;
        CalculateSmilesMap(width, height, 0, 0);
    }

    /// <summary>
    /// Builds the map for frames of width x height whose first pixel sits at (offsetX, offsetY)
    /// on the binned sensor.
    /// </summary>
    public void CalculateSmilesMap(int width, int height, int offsetX, int offsetY)
    {
        _width = width;
        _height = height;
        _lowerRow = new int[width * height];
        _fraction = new float[width * height];
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                double source = Math.Clamp(y + Shift(x + offsetX, y + offsetY), 0, height - 1);
                int lower = Math.Min((int)Math.Floor(source), height - 1);
                int index = (height - 1 - y) * width + x;
                _lowerRow[index] = lower;
                _fraction[index] = (float)(source - lower);
            }
        }
    }

    private double Shift(double x, double y)
    {
        double shift = 0, yPower = 1;
        for (int i = 0; i < 4; i++, yPower *= y)
        {
            double xPower = 1;
            for (int j = 0; j < 4; j++, xPower *= x)
                shift += _coefficients[4 * i + j] * yPower * xPower;
        }
        return shift;
    }

    /// <summary>
    /// Corrects a raw frame of 16-bit little-endian samples, row after row, starting at DataStart.
    /// </summary>
    public ShortFrame Apply(in DataBuffer dataBuffer)
    {
        var frame = new ShortFrame(new BandCount(_height), new LineWidth(_width), BandNames.FromIndex(_height));
        var data = dataBuffer.Data;
        int start = dataBuffer.DataStart;
        for (int index = 0; index < _lowerRow.Length; index++)
        {
            int x = index % _width;
            int lower = _lowerRow[index];
            int upper = Math.Min(lower + 1, _height - 1);
            float fraction = _fraction[index];
            float a = Sample(data, start, lower * _width + x);
            float b = Sample(data, start, upper * _width + x);
            frame.OrigLine[index] = (ushort)MathF.Round(a + (b - a) * fraction);
        }
        return frame;
    }

    private static ushort Sample(byte[] data, int start, int i) => (ushort)(data[start + 2 * i] | (data[start + 2 * i + 1] << 8));
}
