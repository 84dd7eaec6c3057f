/*
 * Combines pairs of frame streams element by element into new white-reference or white-intensity
 * data, either held in memory or written to a temporary raw file with a running average. The two
 * public factory methods size a worker pool and a column BlockLayout from the header, then pick
 * disk or memory mode. Both modes feed CombineStreams, which pairs each primary frame with a
 * secondary frame and hands them to Add or Subtract. Those arithmetic methods split the pixel
 * columns into blocks across the workers, using a ushort fast path when all frames are ShortFrame.
 * Smaller helpers create, fill, copy, average, scale and size frames.
 */
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Worker;
using Jallavia.Breeze.Api.Util.Matrix;
using static Jallavia.Breeze.Api.Util.Measure.SpectralReference;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Breeze.Api.Util.Type;
using SkiaSharp;
using Jallavia.Breeze.Api.Util;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;

namespace Jallavia.Breeze.Api.Frames;

/// <summary>
/// Helper class for handling raw image frames and operations on them.
/// </summary>
/// <remarks>
/// This class provides static methods for:
/// - Creating and combining spectral frames
/// - Performing frame arithmetic operations
/// - Managing frame data types and conversions
/// </remarks>
public static class RawHelper
{
    #region Frame Combination Operations

    /// <summary>
    /// Creates a white reference frame from dark reference and intensity frames.
    /// </summary>
    /// <param name="darkReference">The dark reference frame</param>
    /// <param name="whiteIntensity">The white intensity frame</param>
    /// <param name="factor">Integration time factor for scaling</param>
    /// <param name="workspace">Optional workspace for file management</param>
    /// <returns>Combined white reference as an IRawFile</returns>
    public static IRawFile CreateWhiteFromDarkAndIntensity(DarkReference darkReference, WhiteReference whiteIntensity,
        float factor, IWorkspace workspace = null)
    {
        RawHeader header = whiteIntensity.ReadHeader();
        // The worker count is clamped between 1 and the smaller of the processor count and the
        // line width, so there are never more workers than pixel columns. For example, 16 cores
        // and 8 pixels give 8 workers.
        int noOfWorkers = Math.Max(1, Math.Min(Environment.ProcessorCount, header.LineWidth.Value));
        using RtWorkers workers = new(noOfWorkers);
        // The layout splits the pixel columns into blocks, each one unit of parallel work, and the
        // same layout is reused for every frame combined below.
        BlockLayout blockLayout = new(header.LineWidth, workers.Threads);
        // With disk mode on, results stream to a temp raw file in the workspace's temp path;
        // otherwise every combined frame is kept in memory.
        if (workspace != null && workspace.RuntimeSettings.DiskMode)
        {
            // The streams are ordered white then dark, but Add takes the dark frame first, so each
            // output frame is dark + white × factor.
            return CombineStreamsToDisk(
                FileHelper.CreateTempFile("", ".raw", workspace.TempPath),
                whiteIntensity,
                darkReference,
                (white, dark) => Add(dark, white, factor, workers, blockLayout)
            );
        }

        return CombineStreamsInMemory(
            whiteIntensity,
            darkReference,
            (white, dark) => Add(dark, white, factor, workers, blockLayout)
        );
    }

    /// <summary>
    /// Creates a white intensity frame from white reference and dark reference frames.
    /// </summary>
    /// <param name="whiteReference">The white reference frame</param>
    /// <param name="darkReference">The dark reference frame</param>
    /// <param name="workspace">Optional workspace for file management</param>
    /// <returns>Resulting white intensity as an IRawFile</returns>
    public static IRawFile CreateWhiteIntensityFromWhiteAndDark(IRawFile whiteReference, DarkReference darkReference,
        IWorkspace workspace = null)
    {
        RawHeader header = whiteReference.ReadHeader();
        int noOfWorkers = Math.Max(1, Math.Min(Environment.ProcessorCount, header.LineWidth.Value));
        using RtWorkers workers = new(noOfWorkers);
        BlockLayout blockLayout = new(header.LineWidth, workers.Threads);
        if (workspace != null && workspace.RuntimeSettings.DiskMode)
        {
            // Each output frame is white minus dark, clipped at zero.
            return CombineStreamsToDisk(
                FileHelper.CreateTempFile("", ".raw", workspace.TempPath),
                whiteReference,
                darkReference,
                (white, dark) => Subtract(white, dark, workers, blockLayout)
            );
        }

        return CombineStreamsInMemory(
            whiteReference,
            darkReference,
            (white, dark) => Subtract(white, dark, workers, blockLayout));
    }

    /// <summary>
    /// Combines two raw file streams in memory.
    /// </summary>
    public static IRawFile CombineStreamsInMemory(IRawFile primary, IRawFile secondary,
        Func<RawFrame, RawFrame, RawFrame> combineOperation)
    {
        // Every combined frame is kept, so memory grows with the number of primary frames.
        List<RawFrame> rawFrames = new List<RawFrame>();
        CombineStreams(primary.ReadSingleFrameIterator(), secondary.ReadSingleFrameIterator(), combineOperation,
            rawFrames.Add);
        // The header is copied from the primary, with its frame count replaced by the number of
        // frames produced.
        return new CachedRawFile(rawFrames, new RawHeader(primary.ReadHeader(), new FrameCount(rawFrames.Count)));
    }

    /// <summary>
    /// Combines two raw file streams and writes to disk.
    /// </summary>
    public static IRawFile CombineStreamsToDisk(
        string file,
        IRawFile primary,
        IRawFile secondary,
        Func<RawFrame, RawFrame, RawFrame> combineOperation)
    {
        // The header file path is derived from the raw path so the two files stay paired.
        string headerFile = RawHeader.FindHeaderFileByRaw(file);
        RawHeader header = new(primary.ReadHeader()) { File = headerFile };
        using RawFileFrameWriter writer = new(file, header);
        using AverageFrame averageFrame = new(header);
        // The finally block records the number of lines actually written and writes the header
        // even when a combine or write throws. This keeps the header on disk matching the data;
        // the exception still propagates.
        try
        {
            CombineStreams(primary.ReadSingleFrameIterator(), secondary.ReadSingleFrameIterator(), combineOperation,
                frame =>
                {
                    writer.WriteFrame(frame);
                    averageFrame.Add(frame);
                });
        }
        finally
        {
            header.FrameCount = writer.LineCount;
            RawFileHeaderWriter.WriteHeader(header);
            averageFrame.Finish();
        }

        // Opened only after the header is written and the average is finished; the running average
        // is then attached to the result.
        RawFile result = new RawFile(file);
        result.SetAverageFrame(averageFrame);

        return result;
    }

    /// <summary>
    /// Combines two streams of RawFrames using a specified operation.
    /// </summary>
    public static void CombineStreams(
        IEnumerable<RawFrame> primaryStream,
        IEnumerable<RawFrame> secondaryStream,
        Func<RawFrame, RawFrame, RawFrame> combineOperation,
        Action<RawFrame> onFrameProcessed)
    {
        using IEnumerator<RawFrame> primaryEnumerator = primaryStream.GetEnumerator();
        using IEnumerator<RawFrame> secondaryEnumerator = secondaryStream.GetEnumerator();
        // Declared outside the loop so the last secondary frame is reused once the secondary
        // stream runs out. One dark frame against ten white frames is applied to all ten.
        RawFrame secondaryFrame = null;
        // The primary stream sets the output count; any surplus secondary frames are never read.
        while (primaryEnumerator.MoveNext())
        {
            RawFrame primaryFrame = primaryEnumerator.Current;
            if (secondaryEnumerator.MoveNext())
            {
                secondaryFrame = secondaryEnumerator.Current;
            }

            // Still null here only when the secondary stream was empty from the start.
            if (secondaryFrame == null)
            {
                throw new InvalidOperationException("Secondary stream lacks frames");
            }

            RawFrame combinedFrame = combineOperation(primaryFrame, secondaryFrame);
            onFrameProcessed?.Invoke(combinedFrame);
        }
    }

    #endregion

    #region Frame Creation and Arithmetic

    /// <summary>
    /// Creates an appropriate RawFrame instance based on the specified parameters.
    /// </summary>
    public static RawFrame CreateFrame(DataSize dataSize, BandCount bandCount, LineWidth lineWidth, BandNames bandNames,
        int multiCameraImageWidth = 0)
    {
        RawFrame frame;
        // Only Short and Float frames take the multi-camera width; Byte and Double frames are
        // built without it.
        switch (dataSize)
        {
            case DataSize.Byte:
                frame = new ByteFrame(bandCount, lineWidth, bandNames);
                break;
            case DataSize.Short:
                frame = new ShortFrame(bandCount, lineWidth, bandNames, multiCameraImageWidth);
                break;
            case DataSize.Float:
                frame = new FloatFrame(bandCount, lineWidth, bandNames, multiCameraImageWidth);
                break;
            case DataSize.Double:
                frame = new DoubleFrame(bandCount, lineWidth, bandNames);
                break;
            default:
                // Any other data size throws.
                throw new Exception("Cannot create frame with data size " + dataSize);
        }

        return frame;
    }

    /// <summary>
    /// Performs element-wise addition of frames with scaling and clipping.
    /// </summary>
    public static RawFrame Add(RawFrame darkFrame, RawFrame intensityFrame, float factor, RtWorkers workers,
        BlockLayout blockLayout)
    {
        ValidateSize(darkFrame, intensityFrame);
        // The target uses the wider of the two element types, so neither input's range is
        // narrowed.
        DataSize maxDataSize = MaxDataSize(darkFrame.DataType, intensityFrame.DataType);
        RawFrame target = CreateFrame(maxDataSize, darkFrame.Rows, darkFrame.Columns, darkFrame.BandNames);
        // The clipping ceiling is 255 for Byte, 65535 for Short and int.MaxValue for the other
        // types.
        float maxValue = MaxValue(target.DataType);
        int bands = darkFrame.Rows.Value;
        int lineWidth = darkFrame.Columns.Value;
        // Each work item handles one block of pixel columns across all bands. Blocks don't
        // overlap, so the threads write disjoint elements of target.
        workers.Apply(new IWork.DelegateWork((threadId, blockIndex) =>
        {
            int blockOffset = blockLayout.Offsets[blockIndex];
            int blockWidth = blockLayout.GetBlockWidth(new BlockIndex(blockIndex));
            // Fast path when all three frames are ShortFrame: it works directly on the ushort
            // arrays through spans instead of the float indexers.
            if (darkFrame is ShortFrame darkShort &&
                intensityFrame is ShortFrame intensityShort &&
                target is ShortFrame targetShort)
            {
                for (int band = 0; band < bands; band++)
                {
                    // The element index is band × lineWidth + pixel, because frames are stored
                    // band-major.
                    int lineOffset = band * lineWidth + blockOffset;
                    Span<ushort> darkRef = darkShort.OrigLine.AsSpan(lineOffset, blockWidth);
                    Span<ushort> intensityRef = intensityShort.OrigLine.AsSpan(lineOffset, blockWidth);
                    Span<ushort> targetRef = targetShort.OrigLine.AsSpan(lineOffset, blockWidth);
                    for (int px = 0; px < blockWidth; px++)
                    {
                        // Worked example: dark 100, intensity 2000 and factor 1.5 give 3100. A
                        // result of 70000 is clipped to 65535, and the cast drops fractions, so
                        // 104.5 becomes 104.
                        float val = darkRef[px] + intensityRef[px] * factor;
                        targetRef[px] = (ushort)(val > maxValue ? maxValue : val);
                    }
                }
            }
            else
            {
                // Mixed or non-short frames go through the float indexers, and the target's setter
                // converts each value to its own element type.
                for (int band = 0; band < bands; band++)
                {
                    int offset = band * lineWidth + blockOffset;
                    int endPx = offset + blockWidth;
                    for (int px = offset; px < endPx; px++)
                    {
                        float val = darkFrame[px] + intensityFrame[px] * factor;
                        target[px] = val > maxValue ? maxValue : val;
                    }
                }
            }
        }), blockLayout.GetBlockCount());
        return target;
    }

    /// <summary>
    /// Performs element-wise subtraction of frames with clipping.
    /// </summary>
    public static RawFrame Subtract(RawFrame whiteFrame, RawFrame darkFrame, RtWorkers workers, BlockLayout blockLayout)
    {
        ValidateSize(whiteFrame, darkFrame);
        DataSize maxDataSize = MaxDataSize(whiteFrame.DataType, darkFrame.DataType);
        RawFrame target = CreateFrame(maxDataSize, whiteFrame.Rows, whiteFrame.Columns, whiteFrame.BandNames);
        int bands = whiteFrame.Rows.Value;
        int lineWidth = whiteFrame.Columns.Value;
        workers.Apply(new IWork.DelegateWork((threadId, blockIndex) =>
        {
            int blockOffset = blockLayout.Offsets[blockIndex];
            int blockWidth = blockLayout.GetBlockWidth(new BlockIndex(blockIndex));
            // Same ushort span fast path as in Add.
            if (whiteFrame is ShortFrame whiteShort &&
                darkFrame is ShortFrame darkShort &&
                target is ShortFrame targetShort)
            {
                // The difference is held in an int, so a dark value above white goes negative and
                // is clipped instead of wrapping: 1200 − 1500 becomes 0.
                int val;
                for (int band = 0; band < bands; band++)
                {
                    int lineOffset = band * lineWidth + blockOffset;
                    Span<ushort> whiteRef = whiteShort.OrigLine.AsSpan(lineOffset, blockWidth);
                    Span<ushort> darkRef = darkShort.OrigLine.AsSpan(lineOffset, blockWidth);
                    Span<ushort> targetRef = targetShort.OrigLine.AsSpan(lineOffset, blockWidth);
                    for (int px = 0; px < blockWidth; px++)
                    {
                        val = whiteRef[px] - darkRef[px];
                        targetRef[px] = (ushort)(val < 0 ? 0 : val);
                    }
                }
            }
            else
            {
                for (int band = 0; band < bands; band++)
                {
                    int offset = band * lineWidth + blockOffset;
                    int endPx = offset + blockWidth;
                    for (int px = offset; px < endPx; px++)
                    {
                        // Only the lower bound is clipped; Subtract applies no upper ceiling.
                        float val = whiteFrame[px] - darkFrame[px];
                        target[px] = val < 0 ? 0 : val;
                    }
                }
            }
        }), blockLayout.GetBlockCount());

        return target;
    }

    #endregion

    #region Utility Methods

    /// <summary>
    /// Throws when the two frames differ in band count or line width; both arithmetic methods call
    /// this before creating a target.
    /// </summary>
    private static void ValidateSize(RawFrame frame1, RawFrame frame2)
    {
        if (frame1.Rows.Value != frame2.Rows.Value)
        {
            throw new Exception(
                $"Frames have different no of rows: {frame1.Rows.Value} != {frame2.Rows.Value}");
        }

        if (frame1.Columns.Value != frame2.Columns.Value)
        {
            throw new Exception(
                $"Frames have different no of columns: {frame1.Columns.Value} != {frame2.Columns.Value}");
        }
    }

    /// <summary>
    /// Returned as int and used as a float ceiling, so Float and Double targets are capped at
    /// int.MaxValue.
    /// </summary>
    public static int MaxValue(DataSize dataSize) => dataSize switch
    {
        DataSize.Byte => 255,
        DataSize.Short => 65535,
        _ => int.MaxValue,
    };

    /// <summary>
    /// Picks whichever DataSize compares greater, so the result follows the enum's underlying
    /// values; equal inputs return that same size.
    /// </summary>
    public static DataSize MaxDataSize(DataSize dataSize1, DataSize dataSize2) =>
        dataSize1 <= dataSize2 ? dataSize2 : dataSize1;

    #endregion

    #region Additional Helper Methods

    /// <summary>
    /// Returns a float frame shaped by the header, with every element set to value.
    /// </summary>
    public static FloatFrame CreateFromValue(RawHeader header, float value)
    {
        FloatFrame frame = (FloatFrame)CreateFrame(DataSize.Float, header.BandCount, header.LineWidth,
            header.BandNames);
        Array.Fill(frame.OrigLine, value);
        return frame;
    }

    /// <summary>
    /// Copies every element into dest at [band, pixel], so dest must be at least as large as the
    /// frame.
    /// </summary>
    public static void Copy(RawFrame src, FloatMatrix dest)
    {
        for (int col = 0; col < src.Columns.Value; col++)
        {
            for (int row = 0; row < src.Rows.Value; row++)
            {
                dest[row, col] = src[new WavelengthIndex(row), new PixelIndex(col)];
            }
        }
    }

    /// <summary>
    /// Sums in double to limit rounding over large frames. A frame size of zero yields NaN from 0.0
    /// / 0.
    /// </summary>
    public static double Mean(RawFrame frame)
    {
        double acc = 0.0;
        int size = frame.FrameSize;
        for (int i = 0; i < size; i++)
        {
            acc += frame[i];
        }

        return acc / size;
    }

    /// <summary>
    /// Scales in place through the indexer, so ShortFrame results are truncated to whole numbers: 7
    /// × 0.5 stores 3.
    /// </summary>
    public static void Mult(RawFrame frame, float scalar)
    {
        int size = frame.FrameSize;
        for (int i = 0; i < size; i++)
        {
            frame[i] *= scalar;
        }
    }

    /// <summary>
    /// Maps bytes per element to a DataSize, for example 2 to Short; any other size throws.
    /// </summary>
    public static DataSize From(int dataTypeSize)
    {
        return dataTypeSize switch
        {
            1 => DataSize.Byte,
            2 => DataSize.Short,
            4 => DataSize.Float,
            8 => DataSize.Double,
            _ => throw new Exception($"Unsupported data size: {dataTypeSize}")
        };
    }
    
    #endregion
}
