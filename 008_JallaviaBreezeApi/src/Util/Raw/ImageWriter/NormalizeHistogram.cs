/*
 * Turns spectral frames into RGB pixel values in the 0..255 range for images, with optional
 * histogram stretching. Each Add call converts a column range of one frame into a [pixels, 3]
 * ushort array. When enabled, the array holds bucket indices from 0 to _bucketSize, and each index
 * is counted into a histogram, with one row per channel when StretchAll is set and one shared row
 * otherwise. When disabled, values are scaled straight to 0..255. After every chunk has been
 * added, Normalize finds low and high cut-offs from the histogram tails and rescales each array in
 * place to 0..255. Clear resets the counts between images, and GetRange reports the cut-offs as
 * fractions of the bucket scale.
 */
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Jallavia.Breeze.Api.Factory;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util.Type;
using static Jallavia.Breeze.Api.Entry.Workflows.RtWorkflow;

namespace Jallavia.Breeze.Api.Util.Raw.ImageWriter;

public class NormalizeHistogram
{
    public const double DefaultHistogramPercentage = 0.01;
    public const int DefaultHistogramBucketSize = 10000;
    public const bool DefaultHistogramNormalizeMin = true;
    public const bool DefaultHistogramStretchAll = true;

    private readonly double _histogramPercentage = DefaultHistogramPercentage;
    private readonly bool _normalizeMin = DefaultHistogramNormalizeMin;
    private readonly int _bucketSize = DefaultHistogramBucketSize;
    private readonly bool _stretchAll = DefaultHistogramStretchAll;
    private readonly bool _enabled = true;

    /// <summary>
    /// Has 3 rows in stretch-all mode and 1 row otherwise, with _bucketSize + 1 columns so that the
    /// clamped top index _bucketSize is valid.
    /// </summary>
    private readonly int[,] histogram;
    /// <summary>
    /// Multiplier applied to every raw value before bucketing or scaling. Any product at or above 1
    /// lands in the top bucket.
    /// </summary>
    private readonly float _inverted;
    /// <summary>
    /// Row advance per channel: 1 gives each colour its own histogram row, and 0 sends all three
    /// colours to row 0.
    /// </summary>
    private readonly int _step;
    /// <summary>
    /// Number of counts each pixel adds to one histogram row: 3 in the shared mode and 1 per row
    /// otherwise. CalculateMinInvAbs scales the tail size by this.
    /// </summary>
    private readonly int _size;
    /// <summary>
    /// Per channel, holds [lower cut-off bucket, _bucketSize / (upper - lower)], written by
    /// CalculateMinInvAbs and read by Normalize and GetRange.
    /// </summary>
    private readonly float[,] minInvAbs = new float[3, 2];
    private readonly RgbBands _rgbBands;

    public NormalizeHistogram(ImageHistogram? settings, RgbBands rgbBands, MaxValueForVisualization maxValue)
    {
        if (settings != null)
        {
            _histogramPercentage = settings.Percentage;
            _normalizeMin = settings.NormalizeMin;
            _bucketSize = settings.BucketSize;
            _stretchAll = settings.StretchAll;
            _enabled = settings.Enable;
        }

        _rgbBands = rgbBands;
        _inverted = maxValue.Inverted(_enabled);
        if (_stretchAll)
        {
            histogram = new int[3, _bucketSize + 1];
            _step = 1;
            _size = 1;
        }
        else
        {
            histogram = new int[1, _bucketSize + 1];
            _step = 0;
            _size = 3;
        }
    }

    public Task<ushort[,]> Add<T>(T frame, int pStart, int pEnd, int[]? segRow = null)
    where T : Frame
    {
        // Allocates one row per pixel in [pStart, pEnd), with three columns for red, green and
        // blue.
        ushort[,] data = new ushort[pEnd - pStart, 3];
        return Add(data, frame, pStart, pEnd, segRow);
    }

    /// <summary>
    /// Fills the given array and counts into the histogram. Frame types other than RowMajorFrame
    /// and RtFrame throw.
    /// </summary>
    public Task<ushort[,]> Add<T>(ushort[,] data, T frame, int pStart, int pEnd, int[]? segRow = null)
    where T : Frame
    {
        if (frame is RowMajorFrame rmFrame)
        {
            return AddToHistogram(data, rmFrame, pStart, pEnd, segRow);
        }
        else if (frame is RtFrame rtFrame)
        {
            return AddToHistogram(data, rtFrame, pStart, pEnd, segRow);
        }
        else
        {
            throw new NotSupportedException("Unknown type of Frame");
        }
    }

    private Task<ushort[,]> AddToHistogram(ushort[,] data, RowMajorFrame frame, int pStart, int pEnd, int[]? segRow = null)
    {
        // A frame with exactly three rows is read as RGB directly; otherwise the rows are picked
        // through _rgbBands.
        bool is3 = frame.Rows.Value == 3;
        for (int p = pStart, index = 0; p < pEnd; p++, index++)
        {
            int offset = 0;
            // segRow is read at p + 1, so it needs at least pEnd + 1 entries. Pixels whose entry
            // is zero leave their data row as it was and are not counted.
            if (segRow == null || segRow[p + 1] != 0)
            {
                if (_enabled)
                {
                    for (int w = 0; w < 3; w++)
                    {
                        float value = frame[is3 ? w : _rgbBands[w], p] * _inverted;
                        // With _bucketSize 10000, a scaled value of 0.37 becomes index 3700, a
                        // negative value becomes 0, and 1.2 becomes 10000.
                        ushort indexValue = (ushort)MathF.Max(0, MathF.Min(_bucketSize, MathF.Round(value * _bucketSize)));
                        data[index, w] = indexValue;
                        histogram[offset, indexValue]++;
                        offset += _step;
                    }
                }
                else
                {
                    for (int w = 0; w < 3; w++)
                    {
                        float value = frame[is3 ? w : _rgbBands[w], p] * _inverted;
                        // With stretching disabled, a scaled value of 1 maps straight to 255.
                        data[index, w] = (ushort)MathF.Round(value * 255.0f);
                    }
                }
            }
        }
        return Task.FromResult(data);
    }

    private Task<ushort[,]> AddToHistogram(ushort[,] data, RtFrame frame, int pStart, int pEnd, int[]? segRow = null)
    {

        WavelengthSelection selectedWavelengths;
        // With fewer than three RGB bands, the first band is repeated on all three channels, which
        // gives a grey image.
        if (_rgbBands.Size() < 3)
        {
            selectedWavelengths = new WavelengthSelection(new[] { _rgbBands[0], _rgbBands[0], _rgbBands[0] });
        }
        else
        {
            selectedWavelengths = new WavelengthSelection(_rgbBands.Array());
        }
        // index and p advance for every pixel, including skipped ones, so data rows and segRow
        // entries stay aligned with pixel positions.
        int index = 0;
        int p = pStart;
        if (_enabled)
        {
            int offset;
            foreach (var pixel in frame.IterateByPixel(pStart, pEnd).SelectWavelengths(selectedWavelengths))
            {
                if (segRow == null || segRow[p + 1] != 0)
                {
                    offset = 0;
                    int w = 0;
                    // Absorbance values are converted to reflectance before scaling.
                    if (frame is RtFrameAbsorbance)
                    {
                        foreach (float wavelength in pixel)
                        {
                            float value = AbsorbanceToReflectance.Convert(wavelength) * _inverted;
                            ushort indexValue = (ushort)MathF.Max(0, MathF.Min(_bucketSize, MathF.Round(value * _bucketSize)));
                            data[index, w++] = indexValue;
                            histogram[offset, indexValue]++;
                            offset += _step;
                        }
                    }
                    else
                    {
                        foreach (var wavelength in pixel)
                        {
                            float value = wavelength * _inverted;
                            ushort indexValue = (ushort)MathF.Max(0, MathF.Min(_bucketSize, MathF.Round(value * _bucketSize)));
                            data[index, w++] = indexValue;
                            histogram[offset, indexValue]++;
                            offset += _step;
                        }
                    }
                }
                index++;
                p++;
            }
            return Task.FromResult(data);
        }
        else
        {
            // Runs one task per block of the frame's column layout. Each task writes only its own
            // data rows, and this path never touches the histogram.
            List<Task> tasks = new List<Task>();
            var layout = frame.GetBlockLayout();
            int cols = layout.ColumnOffsets.Length;
            for (int c = 0; c < cols; c++)
            {
                // Clips each block to [pStart, pEnd). For example, with offsets {0, 100, 200},
                // pStart 50 and pEnd 150, block 0 covers 50..100 and block 1 covers 100..150.
                Range r = new Range
                {
                    Begin = Math.Max(layout.ColumnOffsets[c], pStart),
                    End = Math.Min(c + 1 < cols ? layout.ColumnOffsets[c + 1] : pEnd, pEnd)
                };
                tasks.Add(Task.Factory.StartNew((obj) =>
                {
                    Range range = (Range)obj!;

                    // Row index relative to pStart, so each task fills its own slice of the shared
                    // array.
                    int index = range.Begin - pStart;
                    int p = range.Begin;
                    foreach (var pixel in frame.IterateByPixel(range.Begin, range.End).SelectWavelengths(selectedWavelengths))
                    {
                        if (segRow == null || segRow[p + 1] != 0)
                        {
                            int w = 0;
                            if (frame is RtFrameAbsorbance)
                            {
                                foreach (float wavelength in pixel)
                                {
                                    float value = AbsorbanceToReflectance.Convert(wavelength) * _inverted;
                                    // This path truncates instead of rounding.
                                    data[index, w++] = (ushort)(value * 255.0f);
                                }
                            }
                            else
                            {
                                foreach (var wavelength in pixel)
                                {
                                    float value = wavelength * _inverted;
                                    data[index, w++] = (ushort)(value * 255.0f);
                                }
                            }
                        }
                        index++;
                        p++;
                    }
                }, r));
            }
            // The returned task completes only after every block task has finished.
            return Task.Run(() =>
            {
                Task.WaitAll(tasks.ToArray());
                return data;
            });
        }
    }

    /// <summary>
    /// Counts bucket indices from an array produced by a finished task, so every stored value must
    /// be at most _bucketSize. When disabled, the task is returned unchanged.
    /// </summary>
    public Task<ushort[,]> Add(Task<ushort[,]> dataTask)
    {
        if (!_enabled)
        {
            return dataTask;
        }
        return dataTask.ContinueWith(data1 =>
        {
            ushort[,] data = data1.Result;
            for (int p = 0; p < data!.GetLength(0); p++)
            {
                int offset = 0;
                for (int w = 0; w < 3; w++)
                {
                    histogram[offset, data[p, w]]++;
                    offset += _step;
                }
            }
            return data;
        });
    }

    /// <summary>
    /// Blocks on every task's Result, so all adds must be complete first. It derives the cut-offs
    /// from the combined histogram, then rescales each array in place on its own task. pixelWidth
    /// is the pixel count of one array.
    /// </summary>
    public List<Task<ushort[,]>> Normalize(List<Task<ushort[,]>> taskList, int pixelWidth)
    {
        if (!_enabled)
        {
            return taskList;
        }
        List<ushort[,]> dataList = taskList.Select(t => t.Result).ToList();
        CalculateMinInvAbs(dataList, pixelWidth);
        // Maps the bucket scale to 0..255. For example, 255 / 10000 = 0.0255.
        float factor = 255.0f / _bucketSize;
        float min0 = minInvAbs[0, 0];
        float invAbs0 = minInvAbs[0, 1];
        float min1 = minInvAbs[1, 0];
        float invAbs1 = minInvAbs[1, 1];
        float min2 = minInvAbs[2, 0];
        float invAbs2 = minInvAbs[2, 1];
        List<Task<ushort[,]>> normList = new List<Task<ushort[,]>>();
        foreach (ushort[,] data in dataList)
        {
            normList.Add(Task.Run(() =>
            {
                int count = data.GetLength(0);
                for (int index = 0; index < count; index++)
                {
                    // With min0 1000 and max 5000, invAbs0 is 2.5, so a stored 3000 becomes 2000 *
                    // 2.5 = 5000, and 5000 * 0.0255 gives 127. Values below min clamp to 0, and
                    // values above max clamp to 255.
                    data[index, 0] = (ushort)(MathF.Max(0, MathF.Min(_bucketSize, MathF.Round((data[index, 0] - min0) * invAbs0)))*factor);
                    data[index, 1] = (ushort)(MathF.Max(0, MathF.Min(_bucketSize, MathF.Round((data[index, 1] - min1) * invAbs1)))*factor);
                    data[index, 2] = (ushort)(MathF.Max(0, MathF.Min(_bucketSize, MathF.Round((data[index, 2] - min2) * invAbs2)))*factor);
                }
                return data;
            }));
        }
        return normList;
    }

    private void CalculateMinInvAbs(List<ushort[,]> dataList, int pixelWidth)
    {
        // Number of counts to clip from each tail. For example, 100 arrays * 640 pixels * 0.01 * 1
        // gives 640, and the shared mode multiplies this by 3.
        int limit = (int)(dataList.Count * pixelWidth * _histogramPercentage * _size);
        int count = histogram.GetLength(1);
        for (int offset = 0; offset < histogram.GetLength(0); offset++)
        {
            float min = 0;
            float max = 0;
            if (_normalizeMin)
            {
                int qtyMin = 0;
                // Walks up from bucket 0 until the running count reaches the limit, and takes that
                // bucket as the lower cut-off. If the limit is never reached, or minimum
                // normalisation is off, the lower cut-off stays 0.
                for (int i = 0; i < count; i++)
                {
                    if ((qtyMin += histogram[offset, i]) >= limit)
                    {
                        min = i;
                        break;
                    }
                }
            }
            int qtyMax = 0;
            // Walks down from the top bucket in the same way to find the upper cut-off. If the
            // limit is never reached, it stays 0.
            for (int i = count - 1; i >= 0; i--)
            {
                if ((qtyMax += histogram[offset, i]) >= limit)
                {
                    max = i;
                    break;
                }
            }
            minInvAbs[offset, 0] = min;
            float abs = max - min;
            minInvAbs[offset, 1] = _bucketSize / abs;
        }
        // In the shared mode, channels 1 and 2 copy channel 0's cut-offs, so all colours are
        // stretched alike.
        if (histogram.GetLength(0) == 1)
        {
            for (int offset = 1; offset < 3; offset++)
            {
                minInvAbs[offset, 0] = minInvAbs[0, 0];
                minInvAbs[offset, 1] = minInvAbs[0, 1];
            }
        }
    }

    /// <summary>
    /// Must run before the next image, because counts otherwise accumulate across images.
    /// </summary>
    public void Clear()
    {
        Array.Clear(histogram, 0, histogram.Length);
    }

    public RgbBands RgbBands => _rgbBands;

    /// <summary>
    /// Returns [min0, max0, min1, max1, min2, max2] as fractions of the bucket scale. For example,
    /// cut-offs 1000 and 5000 give 0.1 and 0.5. When disabled, every value is zero.
    /// </summary>
    public float[] GetRange()
    {
        float[] limits = new float[3 * 2];
        if (_enabled)
        {
            for (int i = 0, j = 0; i < 3; i++, j += 2)
            {
                var min = minInvAbs[i, 0];
                limits[j] = min / _bucketSize;
                limits[j + 1] = (min + _bucketSize / minInvAbs[i, 1]) / _bucketSize;
            }
        }
        return limits;
    }

    /// <summary>
    /// Passed as the state object to Task.Factory.StartNew, which boxes a copy for each task.
    /// </summary>
    private struct Range
    {
        public int Begin;
        public int End;
    }
}
