using System;
using System.Collections.Generic;
using Jallavia.Breeze.Api.Frames;

namespace Jallavia.Breeze.Api.Util.Raw;

/// <summary>
/// The mean of a series of frames, value by value. Frames are added one at a time (Add) and the
/// mean is formed by Finish; the constructors that take frames or a file do both.
/// </summary>
public class AverageFrame : FloatFrame, IDisposable
{
    private double[] _sum;
    private int _count;

    public AverageFrame(RawHeader header) : base(header.BandCount, header.LineWidth, header.BandNames)
    {
        _sum = new double[OrigLine.Length];
    }

    public AverageFrame(IRawFile rawFile) : this(rawFile.ReadHeader())
    {
        foreach (var frame in rawFile.ReadSingleFrameIterator())
        {
            Add(frame);
        }

        Finish();
    }

    public AverageFrame(List<RawFrame> frames) : base(frames[0].Rows, frames[0].Columns, frames[0].BandNames)
    {
        _sum = new double[OrigLine.Length];
        foreach (var frame in frames)
        {
            Add(frame);
        }

        Finish();
    }

    /// <summary>
    /// Number of frames added.
    /// </summary>
    public int Count => _count;

    public void Add(RawFrame frame)
    {
        var sum = _sum ?? throw new InvalidOperationException("Average frame is finished");
        var length = Math.Min(sum.Length, frame.FrameSize);
        for (var i = 0; i < length; i++)
        {
            sum[i] += frame[i];
        }

        _count++;
    }

    /// <summary>
    /// Forms the mean of the frames added so far; without frames every value is 0.
    /// </summary>
    public void Finish()
    {
        if (_sum == null) return;
        if (_count > 0)
        {
            for (var i = 0; i < OrigLine.Length; i++)
            {
                OrigLine[i] = (float)(_sum[i] / _count);
            }
        }

        _sum = null;
    }

    /// <summary>
    /// The mean over all values of the frame.
    /// </summary>
    public double Average()
    {
        double sum = 0;
        foreach (var value in OrigLine)
        {
            sum += value;
        }

        return OrigLine.Length == 0 ? 0 : sum / OrigLine.Length;
    }

    public void Dispose()
    {
        _sum = null;
    }
}
