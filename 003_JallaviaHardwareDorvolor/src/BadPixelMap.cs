using System.Runtime.InteropServices;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Hardware.Device.Devices.Cameras;

namespace Jallavia.Hardware.Dorvolor;

/// <summary>
/// The sensor's bad pixel map, read from a bad-pixel image (one frame: bands as rows, pixels as
/// columns; a non-zero value marks a bad pixel). Apply replaces each bad pixel of a 16-bit BIL
/// frame by the linear interpolation of the nearest good pixels above and below it in the same
/// column, weighted by distance, as BadPixels does for frames.
/// </summary>
public class BadPixelMap
{
    private readonly int _size;
    private readonly (int At, int Up, int Down, float WeightUp)[] _entries;

    public BadPixelMap(RawFrame frame)
    {
        int rows = frame.Rows.Value, columns = frame.Columns.Value;
        _size = rows * columns;
        var entries = new List<(int, int, int, float)>();
        bool Bad(int row, int column) => frame[row * columns + column] != 0;

        for (var row = 0; row < rows; row++)
        for (var column = 0; column < columns; column++)
        {
            if (!Bad(row, column))
                continue;
            var up = row - 1;
            while (up >= 0 && Bad(up, column)) up--;
            var down = row + 1;
            while (down < rows && Bad(down, column)) down++;
            // A column without any good pixel is left as it is; at an edge the one good neighbour
            // is copied.
            if (up < 0 && down >= rows)
                continue;
            if (up < 0) up = down;
            if (down >= rows) down = up;
            var weightUp = up == down ? 1f : (float)(down - row) / (down - up);
            entries.Add((row * columns + column, up * columns + column, down * columns + column, weightUp));
        }
        _entries = entries.ToArray();
    }

    /// <summary>Number of bad pixels that are corrected.</summary>
    public int Count => _entries.Length;

    /// <summary>
    /// Corrects the 16-bit frame in place. A frame of another size than the map (e.g. after a
    /// binning change) is left unchanged.
    /// </summary>
    public void Apply(ref DataBuffer buffer)
    {
        if (buffer == null || buffer.DataSize != _size * sizeof(ushort))
            return;
        var pixels = MemoryMarshal.Cast<byte, ushort>(buffer.Data.AsSpan(buffer.DataStart, buffer.DataSize));
        foreach (var (at, up, down, weightUp) in _entries)
            pixels[at] = (ushort)MathF.Round(pixels[up] * weightUp + pixels[down] * (1 - weightUp));
    }
}
