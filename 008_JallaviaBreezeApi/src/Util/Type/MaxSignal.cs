/*
 * Holds the highest signal level of image data and derives it from frames. Each pixel column keeps
 * the maximum over three selected bands across all frames. The sorted maxima are reduced to one
 * number, which is rounded up to a common range such as 255, 4095 or 65535. The measurement
 * overload reads the white reference when present, otherwise the raw data, and passes it to the
 * frame overload; the remaining helpers turn the value into a pixel maximum or its reciprocal for
 * scaling.
 */
using System;
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util.Measure;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Breeze.Api.Util.Type;

public class MaxSignal(float maxSignal)
{
    public enum MaxSignalRounding
    {
        None,
        StandardCommon,
        StandardCommonHigh
    }

    public readonly float Value = maxSignal;

    public static readonly MaxSignal Default = new(16383);

    public override bool Equals(object obj)
    {
        return obj is MaxSignal maxSignal && maxSignal.Value == Value;
    }

    public override int GetHashCode()
    {
        return Value.GetHashCode();
    }

    public override String ToString()
    {
        return RtDataFormat.ToString(Value);
    }

    public float MaxPixelValue => GetMaxPixelValue(Value);

    public static MaxSignal FromMaxValue(Measurement measurement, RgbBands rgbBands)
    {
        if (!measurement.HasData()) return new MaxSignal(0f);

        var bands = rgbBands.Array();
        // The loop indexes each frame with bands 0, 1 and 2, and the target below is built in the
        // order of the selected bands so that its entries line up with those indices.
        var referenceBands = RgbBands.FromString("0;1;2");

        var reference = measurement.WhiteReference;
        if (reference != null)
        {
            var header = reference.RawFile.ReadHeader();
            var widthValue = header.LineWidth.Value;
            // Reference values are divided by the target values of the selected bands, then
            // rounded up to the next common range.
            return FromMaxValue(reference.RawFile.ReadSingleFrameIterator(bands), widthValue, referenceBands,
                MaxSignalRounding.StandardCommon,
                target: reference.ReferenceTarget is { } target
                    ? new RtReferenceTarget(Array.ConvertAll(bands, band => target.Values[band])) : null);
        }
        else
        {
            var rawFile = measurement.RawFile;
            var header = rawFile.ReadHeader();
            var widthValue = header.LineWidth.Value;
            // Raw data keeps values under 10 unrounded, and samples equal to the header's ignore
            // value (0 when absent) are skipped.
            return FromMaxValue(rawFile.ReadSingleFrameIterator(bands), widthValue, referenceBands,
                MaxSignalRounding.StandardCommonHigh, dataIgnoreValue: header.DataIgnoreValue ?? 0);
        }
    }

    public static MaxSignal FromMaxValue<T>(List<T> frames, RgbBands rgbBands,
        MaxSignalRounding maxSignalRounding = MaxSignalRounding.StandardCommon)
        where T : Frame
    {
        // An empty list returns 0 before frames[0] is read for the column count.
        if (frames.Count == 0) return new MaxSignal(0f);

        return FromMaxValue(frames, frames[0].Columns.Value, rgbBands, maxSignalRounding);
    }

    public static MaxSignal FromMaxValue<T>(IEnumerable<T> frames, int pixels, RgbBands rgbBands,
        MaxSignalRounding maxSignalRounding = MaxSignalRounding.StandardCommon, IBreezeProgress? pManager = null,
        HashSet<int>[]? badPixels = null, RtReferenceTarget? target = null, int dataIgnoreValue = 0)
        where T : Frame
    {
        // One running maximum per column, starting at 0; every frame must have no more columns
        // than pixels.
        float[] maxSignalArray = new float[pixels];

        // Counts frames, which selects the bad-pixel set for each frame.
        int currentLine = 0;
        float[]? targetValues = target?.Values;

        foreach (var frame in frames)
        {
            int bandWidth = frame.Rows.Value;
            // Band indices are clamped to this frame's row count, so a band past the last row
            // reads the last row.
            int band1 = rgbBands.GetCheckBandCount(0, bandWidth);
            int band2 = rgbBands.GetCheckBandCount(1, bandWidth);
            int band3 = rgbBands.GetCheckBandCount(2, bandWidth);

            for (int pixel = 0; pixel < frame.Columns.Value; pixel++)
            {
                bool? isBad = badPixels?[currentLine]?.Contains(pixel);

                if (isBad != true)
                {
                    float red = frame[band1, pixel];
                    float green = frame[band2, pixel];
                    float blue = frame[band3, pixel];

                    // A pixel is skipped when any of its three samples equals the ignore value;
                    // with the default 0, a single zero sample drops it.
                    if (red != dataIgnoreValue && green != dataIgnoreValue && blue != dataIgnoreValue)
                    {
                        if (targetValues != null)
                        {
                            red /= targetValues[band1];
                            green /= targetValues[band2];
                            blue /= targetValues[band3];
                        }

                        var maxValue = MathF.Max(MathF.Max(red, green), blue);
                        // NaN, such as 0 divided by a zero target, is left out and never replaces
                        // the stored maximum.
                        if (!float.IsNaN(maxValue)) maxSignalArray[pixel] = MathF.Max(maxSignalArray[pixel], maxValue);
                    }
                }
            }

            currentLine++;
            pManager?.IncStep(1);
        }

        // Sorting ascending puts the largest column maximum last, which the rounding path uses,
        // and lets the percentile path index by rank.
        Array.Sort(maxSignalArray);
        if (maxSignalRounding == MaxSignalRounding.None)
            return new MaxSignal(GetFirstNonZeroPercentile(maxSignalArray, 95));

        return FromCommon(maxSignalArray[^1], maxSignalRounding);
    }

    private static float GetFirstNonZeroPercentile(float[] sortedArray, int startPercentile = 95)
    {
        // Starting at the given percentile, moves up one percent at a time until a positive value
        // is found. For 200 columns, 95 reads index 190 and 100 clamps to 199.
        for (int percentile = startPercentile; percentile <= 100; percentile++)
        {
            int index = (int)Math.Clamp(sortedArray.Length * (percentile / 100f), 0, sortedArray.Length - 1);
            float value = sortedArray[index];
            if (value > 0) return value;
        }

        return 0f;
    }

    private static MaxSignal FromCommon(float value, MaxSignalRounding type)
    {
        // StandardCommonHigh keeps values below 10 as they are; otherwise the value rises to the
        // next range limit. For example, 3000 becomes 4095, and 7.5 becomes 10 under
        // StandardCommon but stays 7.5 under StandardCommonHigh. Values at most 1 or above 65535
        // are kept.
        return type == MaxSignalRounding.None || (type == MaxSignalRounding.StandardCommonHigh && value < 10)
            ? new MaxSignal(value)
            : value switch
            {
                <= 1 => new MaxSignal(value),
                <= 10 => new MaxSignal(10f),
                <= 255 => new MaxSignal(255),
                <= 1023 => new MaxSignal(1023),
                <= 4095 => new MaxSignal(4095),
                <= 16383 => new MaxSignal(16383),
                <= 65535 => new MaxSignal(65535),
                _ => new MaxSignal(value)
            };
    }

    public static MaxSignal FromBitShift(double bitshift)
    {
        // Each bit of shift halves the range: 0 gives 65535 and 2 gives 16383.
        return new MaxSignal(MathF.Pow(2, 16 - (float)bitshift) - 1);
    }

    public float Inverted()
    {
        float maxValue = MaxPixelValue;
        // A zero or negative maximum gives 0 instead of a division by zero.
        return maxValue > 0 ? 1 / maxValue : 0;
    }

    public static bool Valid(MaxSignal? maxSignal)
    {
        // Accepts 65536 as well as every positive value below it.
        return maxSignal != null && maxSignal.Value > 0 && maxSignal.Value <= 65536;
    }

    public static float GetMaxPixelValue(float maxSignal)
    {
        // From 255 up, a power of two becomes the largest value below it: 4096 becomes 4095, while
        // 4095 and 128 stay as they are.
        if (maxSignal >= 255) return IsPowerOfTwo(maxSignal) ? maxSignal - 1 : maxSignal;
        return maxSignal;
    }

    private static bool IsPowerOfTwo(float x)
    {
        // Only whole numbers can qualify; the cast then allows the bit test, which is true when a
        // single bit is set.
        if (x % 1 == 0)
        {
            int i = (int)(x);
            return (i & (i - 1)) == 0;
        }

        return false;
    }
}
