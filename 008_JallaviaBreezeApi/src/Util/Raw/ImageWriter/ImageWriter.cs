/*
 * Builds a thumbnail image in which each frame or data buffer becomes one row. The row is a task
 * that yields a width×3 array of red, green and blue values. Rows are collected in DataList and
 * passed through NormalizeHistogram. NormalizeAndWriteToDisk then packs them into an SKBitmap and
 * hands it to WriteImageToDisk, which subclasses must override. After writing, the row list and
 * the histogram are cleared, so the same writer can start a new image.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using SkiaSharp;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Segmentation;
using Jallavia.Breeze.Api.Util.Image;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;

namespace Jallavia.Breeze.Api.Util.Raw.ImageWriter;

public class ImageWriter<TOutPut> {
    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Each entry becomes one image row, in insertion order, so the number of entries becomes the
    /// bitmap height.
    /// </summary>
    public readonly List<Task<ushort[,]>> DataList;
    private readonly LineWidth _pixelWidth;
    private readonly NormalizeHistogram _histogram;

    private readonly SKRect? _boundingBox;

    public ImageWriter(LineWidth pixelWidth, RgbBands rgbBands, MaxValueForVisualization maxSignal, RtWorkflow.ImageHistogram imageHistogram, SKRect? boundingBox = null) {
        _boundingBox = boundingBox;
        DataList = new List<Task<ushort[,]>>();
        // A bounding box overrides the given width: a box with Left 100 and Right 400 gives rows
        // that are 300 pixels wide.
        _pixelWidth = _boundingBox.HasValue ? new LineWidth((int)_boundingBox.Value.Width) : pixelWidth;
        _histogram = new NormalizeHistogram(imageHistogram, rgbBands, maxSignal);
    }

    public void Write(TOutPut output, RtFrameStackList frameStackList) {
        Write(output, frameStackList.ReferenceOrRawFrameList());
    }
    /// <summary>
    /// Throws on an empty list. Otherwise every frame is queued as a row, then the whole image is
    /// normalized and written at once.
    /// </summary>
    public void Write<T>(TOutPut output, IList<T> frames) where T : Frame {
        if (frames.Count == 0) {
            throw new Exception("Cant write image from empty frame list");
        }
        foreach (var frame in frames) {
            Add(frame);
        }
        NormalizeAndWriteToDisk(output);
    }
    public void Add<T>(T frame) where T : Frame {
        DataList.Add(CreateData(frame));
    }

    public void Add<T>(IEnumerable<T> frames) where T : Frame {
        foreach (var frame in frames) {
            DataList.Add(CreateData(frame));
        }
    }
    
    /// <summary>
    /// Only 16-bit data is handled; any other size, or an empty list, adds nothing. Every buffer is
    /// read at the first buffer's DataStart offset. Null or empty buffers are skipped, and each
    /// remaining row goes through Add(Task) so the histogram also sees it.
    /// </summary>
    public void Add(List<DataBuffer> dataBuffer, RgbBands rgbBands, DataSize dataSize)
    {
        if (dataBuffer.Count == 0 || dataSize != DataSize.Uint16) return;
        var bands = rgbBands.Array();
        int globalStart = dataBuffer[0].DataStart;
        foreach (var db in dataBuffer)
        {
            if (db?.Data == null || db.DataSize <= 0) continue;
            Add(CreateData(db.Data.AsMemory(), globalStart, bands));
        }
    }

    /// <summary>
    /// Reads band-interleaved-by-line data as little-endian 16-bit values. For width 1024, start 0,
    /// band 5 and pixel 10, the offset is 5*2048 + 10*2 = 10260.
    /// </summary>
    private async Task<ushort[,]> CreateData(ReadOnlyMemory<byte> frameData, int start, int[] bands)
    {
        var result = new ushort[_pixelWidth.Value, 3];
        var width = _pixelWidth.Value;
        
        // WMD format: [lines][bands][pixels], 2 bytes per value
        // Line stride = bands * width * 2
        var lineBandStride = width * 2;

        // Each parallel iteration writes only its own pixel's three slots, so the iterations never
        // write to the same element.
        await Task.Run(() => Parallel.For(0, width, pixel =>
        {
            for (var b = 0; b < 3; b++)
            {
                // Calculate offset for this band and pixel
                // WMD format: start + bandIndex * (width * 2) + pixel * 2
                var bandIndex = bands[b];
                var offset = start + bandIndex * lineBandStride + pixel * 2;
                result[pixel, b] = BinaryPrimitives.ReadUInt16LittleEndian(frameData.Span.Slice(offset));
            }
        }));

        return result;
    }

    /// <summary>
    /// With a bounding box, start is the box's Left edge and columnsCount is its Right edge, not
    /// its width. The empty width×3 array goes to _histogram.Add, and the task it returns becomes
    /// the row.
    /// </summary>
    public Task<ushort[,]> CreateData<T>(T frame) where T : Frame {
        var start = 0;
        var columnsCount = frame.Columns.Value;

        if (_boundingBox.HasValue) {
            start = (int)_boundingBox.Value.Left;
            columnsCount = (int)_boundingBox.Value.Right;
        }

        var result = new ushort[_pixelWidth.Value, 3];
        return _histogram.Add(result, frame, start, columnsCount, null);
    }

    /// <summary>
    /// Wraps an externally produced row through the histogram before queuing it, so that row counts
    /// toward normalization.
    /// </summary>
    public void Add(Task<ushort[,]> data) {
        DataList.Add(_histogram.Add(data));
    }

    public int Count => DataList.Count;

    public int Width => _pixelWidth.Value;

    /// <summary>
    /// The bitmap is disposed when this method ends, which also frees its native pixel memory. The
    /// clears run only if writing did not throw.
    /// </summary>
    public void NormalizeAndWriteToDisk(TOutPut output) {
        var histogramNormalizedTask = _histogram.Normalize(DataList, _pixelWidth.Value);

        using var converted = ConvertDataListToImage(_pixelWidth.Value, histogramNormalizedTask);
        WriteImageToDisk(output, in converted);
        DataList.Clear();
        _histogram.Clear();
    }

    public RgbBands RgbBands => _histogram.RgbBands;

    public float[] GetRange() {
        return _histogram.GetRange();
    }

    /// <summary>
    /// Subclasses decide the file and format; the base class can only build the bitmap.
    /// </summary>
    public virtual void WriteImageToDisk(TOutPut output, in SKBitmap image) {
        throw new NotSupportedException();
    }

    /// <summary>
    ///   Please note that if the segmentation matrix is set, then the bounding box must be set as well
    /// </summary>
    /// <param name="width">Must be set to the width of segmentatio matrix, not frames!</param>
    /// <param name="taskList"></param>
    /// <param name="segmentationMatrix"></param>
    /// <param name="bb"></param>
    /// <param name="min"></param>
    /// <param name="max"></param>
    /// <returns></returns>

    public static unsafe SKBitmap ConvertDataListToImage(int width, List<Task<ushort[,]>> taskList, SegmentationMatrix segmentationMatrix = null, RtRectangle bb = null, int min = 0, int max = (int)byte.MaxValue) {
        
        // A segmentation matrix is indexed relative to the bounding box, so it cannot be used
        // without one.
        if (segmentationMatrix != null && bb == null) {
            throw new ArgumentException("Bounding box cannot be null when a segmentation matrix is provided.", nameof(bb));
        }

        // There is one row per task, so the image height equals the number of queued rows. Each
        // pixel takes 4 bytes because of the Rgb888x layout.
        var height = taskList.Count;
        var rowBytesL = (long)width * 4;

        var tasks = taskList.ToArray();
        Task.WaitAll(tasks);

        var imageInfo = new SKImageInfo(width, height, SKColorType.Rgb888x, SKAlphaType.Opaque);

        var totalBytes = (nuint)(rowBytesL * height);
        // The buffer comes from unmanaged memory. The release delegate given to InstallPixels
        // frees it once SkiaSharp no longer needs the pixels.
        var pixels = (byte*)NativeMemory.Alloc(totalBytes);
        var image = new SKBitmap();
        image.InstallPixels(imageInfo, (nint)pixels, (int)rowBytesL, (address, _) => NativeMemory.Free((void*)address));
        
        Parallel.For(0, height, h =>
        {
            var task = tasks[h];
            if (task.IsFaulted)
                throw task.Exception?.InnerException ?? task.Exception;
            
            var res = task.Result;
            var bbx = bb?.X ?? 0;
            var bby = bb?.Y ?? 0;
            // The matrix row is offset by the box's Y, and the column is offset below by the box's
            // X plus one.
            var segMatrixLine = segmentationMatrix?.Data[h+bby];
                              
            var row = (uint*)((nint)pixels + h * rowBytesL);
            
            for (var w = 0; w < width; w++)
            {
                // Pixels whose mask value is zero are painted opaque black.
                if (segMatrixLine != null && segMatrixLine[bbx + w + 1] == 0)
                {
                    row[w] = 0xFF000000;
                    continue;
                }
                var r = res[w, 0];
                var g = res[w, 1];
                var b = res[w, 2];
                
                // A pixel turns black only when all three channels are below min, or all three are
                // above max. With the defaults 0 and 255, r=g=b=300 is black, but r=300 with
                // g=b=10 is kept.
                if (r < min && g < min && b < min || r > max && g > max && b > max)
                {
                    row[w] = 0xFF000000;
                    continue;
                }
                // Red goes in the lowest byte, then green, then blue. The top byte stays zero
                // because the bitmap is declared opaque.
                row[w] = (uint)(r | (g << 8) | (b << 16));
            }
        });
        
        return image;
    }

    protected void WritePngToDisk(string file, in SKBitmap image) {
        WriteFileToDisk(file, in image, SKEncodedImageFormat.Png, 90);
    }

    protected void WriteJpgToDisk(string file, in SKBitmap image)
    {
        WriteFileToDisk(file, in image, SKEncodedImageFormat.Jpeg, 90);
    }

    /// <summary>
    /// The file is created, or truncated, before encoding. A failed Encode therefore throws and
    /// leaves that file behind.
    /// </summary>
    public static void WriteFileToDisk(string file, in SKBitmap bitmap, SKEncodedImageFormat format, int quality) {
        using var fs = File.Create(file);
        if (!bitmap.Encode(fs, format, quality)) {
            throw new Exception("Unknown error while encoding image");
        }
    }
}
