/*
 * Writes prediction model output to a raw file and its ENVI-style header. WriteRawFileAndHeader
 * derives band names from the model frames and collects optional classification entries and an
 * "analyse versions" list. It then streams each frame stack's model frame for every analysis
 * through RtFileFrameWriter and writes the header last. RtFileFrameWriter turns the column-major
 * float matrices of a frame into row-by-row float lines, cropped to a bounding box when one is
 * given.
 */
using System.Runtime.InteropServices;
using System.Text;
using Jallavia.Breeze.Api.RealTime;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Util;
using SkiaSharp;

namespace Jallavia.Breeze.Api.Util.Raw;

public class PredictionRawAndHeaderFileWriter
{
    /// <summary>
    /// Builds the default description from the camera with data format "raw", appends the metadata
    /// properties and delegates to the overload below.
    /// </summary>
    public static void WriteRawFileAndHeader(IRawFile rawFile, RtFramesAndRefs framesAndRefs, bool realname = false)
    {
        var description = RawFileWriter.CreateDefaultDescription(framesAndRefs.Camera,
            dataFormat: "raw");
        description += framesAndRefs.MetaDataProperties.ToDescription();
        WriteRawFileAndHeader(rawFile, framesAndRefs.Frames, description, realname);
    }

    public static void WriteRawFileAndHeader(IRawFile rawFile, RtFrameStackList frameStackList,
        string description = "",
        bool realname = false)
    {
        // Needs at least one frame stack and model frames on the first one; otherwise it throws
        // before any file is created.
        if (frameStackList.Count == 0 || !frameStackList[0].HasModelFrames)
        {
            throw new InvalidOperationException("Cannot write empty raw file");
        }

        var dataSize = DataSize.Float;
        var bandNames = Api.Util.Type.BandNames.FromModelFrames(frameStackList, realname);
        var boundingBox = frameStackList.BoundingBox;
        RawFileHeaderWriter.ExtraHeaderValues? extraHeaderValues = null;

        // With realname, each analysis's category factor is appended as classification text,
        // prefixed by its name only when there is more than one analysis, so the class lists stay
        // apart.
        if (realname)
        {
            var analyses = frameStackList.GetAnalysis(true);
            if (analyses.Count > 0)
            {
                extraHeaderValues = new RawFileHeaderWriter.ExtraHeaderValues("ENVI Classification");
                foreach (var analyse in analyses)
                {
                    var cat = analyse.CategoryFactor;
                    extraHeaderValues.Append(cat.ToEnviClassificationFormat(
                        analyses.Count > 1 ? cat.Name + " " : ""));
                }
            }
        }

        var builder = new StringBuilder();
        var calibratedAnalyses = frameStackList.GetAnalysis(false);
        // Each analysis with a non-empty version adds "Uid:Version:ReuseFlag", comma separated,
        // for example "a:2:1,b:3:0"; PredictionRawFile.GetAnalyseVersions reads this list back.
        foreach (var calibratedAnalysis in calibratedAnalyses)
        {
            if (!string.IsNullOrEmpty(calibratedAnalysis.Version))
            {
                if (builder.Length > 0)
                {
                    builder.Append(',');
                }

                builder.Append(calibratedAnalysis.Uid);
                builder.Append(':');
                builder.Append(calibratedAnalysis.Version);
                builder.Append(':');
                builder.Append(calibratedAnalysis.Reuse ? "1" : "0");
            }
        }

        if (builder.Length > 0)
        {
            // With no classification block, a plain ENVI block is created; a newline separates the
            // version list from any classification text.
            extraHeaderValues ??= new RawFileHeaderWriter.ExtraHeaderValues("ENVI");
            if (extraHeaderValues.HasText)
            {
                extraHeaderValues.Append("\n");
            }

            extraHeaderValues.Append("analyse versions = {" + builder + "}\n");
        }

        // The using declaration closes the frame file at method exit, after the header has been
        // written.
        using var frameWriter = new RtFileFrameWriter(rawFile.File,
            bandNames.ToBandCount(), frameStackList.Width, dataSize, boundingBox);

        var frameAnalyses = frameStackList.GetAnalysis(false);
        // Band order in the file: for each frame stack, one model frame per analysis, in the order
        // GetAnalysis(false) returns.
        foreach (var frameStack in frameStackList)
        {
            foreach (var analyse in frameAnalyses)
            {
                frameWriter.WriteFrame(frameStack.ModelFrame(analyse));
            }
        }

        // With a bounding box, the header's line width is the crop width, matching the lines the
        // frame writer produces.
        var lineWidth = frameStackList.Width;
        if (boundingBox.HasValue)
        {
            lineWidth = new LineWidth((int)boundingBox.Value.Width);
        }

        RawFileHeaderWriter.WriteHeader(rawFile.HeaderFile, bandNames.ToBandCount(), lineWidth,
            bandNames, dataSize,
            default, new FrameCount(frameStackList.Count), description, extra: extraHeaderValues);
    }

    public class RtFileFrameWriter : IDisposable
    {
        private readonly SKRect? _boundingBox;
        private readonly float[] _tempCopyArray;
        private readonly byte[] _byteBuffer;
        private readonly FileStream _fileStream;

        public RtFileFrameWriter(string file, BandCount bandCount, LineWidth lineWidth, DataSize dataSize,
            SKRect? boundingBox = default)
        {
            _boundingBox = boundingBox;
            // Holds exactly one output line, either the crop width or the full line width.
            _tempCopyArray = new float[boundingBox.HasValue ? (int)boundingBox.Value.Width : lineWidth.Value];
            _byteBuffer = new byte[_tempCopyArray.Length * (int)dataSize];

            // Creates the parent directory if needed; FileMode.Create overwrites an existing file,
            // and writes go through a 1 MiB buffer.
            var parentDirectory = Directory.GetParent(file);
            if (parentDirectory == null)
            {
                throw new DirectoryNotFoundException("Parent directory of " + file + " not found");
            }

            parentDirectory.Create();

            var options = new FileStreamOptions
            {
                Mode = FileMode.Create,
                Access = FileAccess.Write,
                BufferSize = 1024 * 1024,
                Options = FileOptions.SequentialScan
            };
            _fileStream = new FileStream(file, options);
        }

        public RtFileFrameWriter(string file, RawHeader rawHeader, SKRect? boundingBox = default) :
            this(file, rawHeader.BandCount, rawHeader.LineWidth, rawHeader.DataSize, boundingBox)
        {
        }

        public void WriteModels<T>(ICollection<T> frames) where T : RtFrame
        {
            foreach (var rtFrameStack in frames)
            {
                WriteFrame(rtFrameStack);
            }
        }

        /// <summary>
        /// For each row, the frame's matrices are treated as consecutive column ranges from left to
        /// right, and the columns inside [columnStart, columnEnd) are copied. Example: three
        /// matrices of 100 columns with a box from 150 to 250 give nothing from the first, columns
        /// 50 to 99 from the second, columns 0 to 49 from the third, then stop.
        /// </summary>
        public void WriteFrame<T>(T frame) where T : RtFrame
        {
            var columnStart = _boundingBox.HasValue ? (int)_boundingBox.Value.Left : 0;
            var columnEnd = _boundingBox.HasValue ? (int)_boundingBox.Value.Right : frame.Columns!.Value;

            var floatMatrices = frame.FloatMatrices;
            var rows = frame.Rows!.Value;

            var subArray = _tempCopyArray;

            for (int row = 0; row < rows; row++)
            {
                int writeCursor = 0;
                int columnCursor = 0;
                foreach (var floatMatrix in floatMatrices)
                {
                    var data = floatMatrix.Data;
                    var columns = floatMatrix.Columns;
                    var matrixRows = floatMatrix.Rows;

                    int start = Math.Max(0, columnStart - columnCursor);
                    int end = Math.Min(columns, columnEnd - columnCursor);

                    for (int column = start; column < end; column++)
                    {
                        // Matrix data is column-major, so a value sits at column times the row
                        // count plus row.
                        subArray[writeCursor++] = data[column * matrixRows + row];
                    }

                    columnCursor += columns;

                    if (columnCursor >= columnEnd)
                    {
                        break;
                    }
                }

                // Writes the whole line buffer as raw float bytes in the machine's native byte
                // order.
                _fileStream.Write(MemoryMarshal.AsBytes(subArray.AsSpan()));
            }
        }

        public void Dispose()
        {
            // Closing the stream flushes the 1 MiB buffer to disk.
            _fileStream.Close();
        }
    }
}
