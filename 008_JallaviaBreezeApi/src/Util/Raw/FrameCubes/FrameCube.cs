/*
 * Holds a spectral cube as a list of frames, one frame per line, with each frame indexed by
 * wavelength and column. The base constructor only stores the dimensions. A subclass constructor
 * must then call CreateFrames, which calls the abstract CreateFrame once for each of Lines frames.
 * After that, the setters and the indexer read and write single values, whole spectra or one
 * constant spectrum across the cube. GetMaxSignal scans FrameList on its first call and caches the
 * result, and CreateHeader packages the dimensions and band settings into a RawHeader.
 */
using System;
using System.Collections.Generic;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Breeze.Api.Util.Raw.FrameCubes;

public abstract class FrameCube<T> where T : Frame
{
    /// <summary>
    /// Filled by the first GetMaxSignal call and never reset, so later edits to the frames or to
    /// RgbBands do not change the returned value.
    /// </summary>
    private MaxSignal? _maxSignal;

    public BandCount BandCount { get; }
    public LineWidth Width { get; }
    public FrameCount Lines { get; }
    public DataSize DataSize { get; }
    public RgbBands RgbBands { get; set; }
    public BandNames BandNames { get; }
    public RtReferenceTarget ReferenceTarget { get; set; }

    public MaxSignal GetMaxSignal()
    {
        return _maxSignal ??= MaxSignal.FromMaxValue(FrameList, RgbBands, MaxSignal.MaxSignalRounding.StandardCommon);
    }

    public List<T> FrameList { get; } = new();
    public string Description { get; set; } = "";

    protected FrameCube(BandCount bands, LineWidth width, FrameCount lines, DataSize dataSize, BandNames? bandNames = null)
    {
        BandCount = bands;
        Width = width;
        Lines = lines;
        DataSize = dataSize;
        // When no names are passed, names are built from the band count alone.
        BandNames = bandNames ?? BandNames.FromIndex(bands.Value);
        RgbBands = RgbBands.FromDefault(bands, bandNames);
    }

    /// <summary>
    /// The base constructor does not call this. Subclasses call it at the end of their own
    /// constructor so that any fields CreateFrame reads are already set. Each call appends another
    /// Lines frames.
    /// </summary>
    protected void CreateFrames()
    {
        for (int i = 0; i < Lines.Value; i++)
        {
            FrameList.Add(CreateFrame(BandCount, Width, BandNames));
        }
    }

    protected abstract T CreateFrame(BandCount bands, LineWidth width, BandNames bandNames);

    /// <summary>
    /// Band j of every column in every frame gets value[j]. The array must not be longer than the
    /// band count, and bands beyond its length are left unchanged.
    /// </summary>
    public void SetDefaultSpectrum(float[] value)
    {
        foreach (var frame in FrameList) // line
        {
            for (int w = 0; w < frame.Columns.Value; w++) // column
            {
                for (int j = 0; j < value.Length; j++) // wavelength
                {
                    frame[j, w] = value[j];
                }
            }
        }
    }

    /// <summary>
    /// Writes the spectrum into one column of one line, in band order, as frame[wavelength,
    /// column].
    /// </summary>
    public void SetSpectrum(int line, int column, float[] spectrum)
    {
        var frame = FrameList[line];
        for (int w = 0; w < spectrum.Length; w++)
        {
            frame[w, column] = spectrum[w];
        }
    }

    public void SetValue(int frame, int w, int p, float value)
    {
        FrameList[frame][w, p] = value;
    }

    public float this[int frame, int w, int p] // line, wavelength, column
    {
        get
        {
            return FrameList[frame][w,p];
        }
        set
        {
            FrameList[frame][w,p] = value;
        }
    }

    /// <summary>
    /// Fills every value uniformly in [low, high), and the same seed gives the same cube. For
    /// example, low 2, high 6 and a draw of 0.25 store 3. Frames already filled before a
    /// non-RowMajorFrame is reached keep their new values.
    /// </summary>
    public void Random(float low, float high, int seed = 0)
    {
        Random random = new Random(seed);
        float range = high - low;
        foreach (var frame in FrameList)
        {
            if (frame is not RowMajorFrame)
            {
                throw new NotSupportedException("This class was supposedly written for Frame but some code only works for RowMajorFrame");
            }
            var rowFrame = frame as RowMajorFrame;
            int size = frame.FrameSize;
            for (int i = 0; i < size; i++)
            {
                float r = (float)random.NextDouble();
                rowFrame![i] = (r * range) + low;
            }
        }
    }

    public RawHeader CreateHeader()
    {
        return new RawHeader(null, Lines, BandCount, Width, DataSize, RgbBands, BandNames);
    }

    public virtual void Save(string folder, string name)
    {
    }
}
