/*
 * Streams fixed-size lines to a .raw file. Each frame is copied into one reused byte buffer,
 * optionally cropped horizontally to a bounding box, and the buffer is appended to the stream, so
 * every line on disk has the same length. An optional binary header goes at the start of the file
 * through WriteRawHeader, and frames written after it follow it. The nested Live class moves the
 * writing onto a background task fed by a blocking queue. Live must be ended with Close or Finish
 * so that the queue drains and the file is flushed and released.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;
using SkiaSharp;

namespace Jallavia.Breeze.Api.Util.Raw
{
    public class RawFileFrameWriter : IDisposable
    {
        /// <summary>
        /// Counts every WriteFrame call, including null frames, because those still produce a line;
        /// exposed as LineCount.
        /// </summary>
        private int _lineCount;

        public RawFileFrameWriter(string file, BandCount bandCount, LineWidth lineWidth, DataSize dataSize, SKRect? boundingBox = null)
        {
            _lineCount = 0;
            _boundingBox = boundingBox;

            // Creates the target folder when it is missing; FileMode.Create then truncates any
            // existing file with that name.
            Directory.GetParent(file).Create();


            _fileStream = new FileStream(
                path: file,
                mode: FileMode.Create,
                access: FileAccess.Write);

            // One line holds every band of one frame: width × bands × bytes per sample, where the
            // integer value of dataSize is used as the byte count. With a box, the cropped width
            // replaces the full line width, e.g. a 100-wide box, 3 bands and 2-byte samples give
            // 600 bytes.
            _byteBuffer = _boundingBox != null
                ? new byte[(int) boundingBox.Value.Width * bandCount.Value * (int) dataSize]
                : new byte[lineWidth.Value * bandCount.Value * (int) dataSize];
        }

        public RawFileFrameWriter(string file, RawHeader rawHeader, SKRect? boundingBox = null)
            : this(file, rawHeader.BandCount, rawHeader.LineWidth, rawHeader.DataSize, boundingBox)
        {

        }

        public void WriteFrames(IEnumerable<RawFrame> frames)
        {
            foreach (RawFrame frame in frames) WriteFrame(frame);
        }

        public void WriteFrame<T>(T frame) where T : Frame
        {
            if (frame != null)
            {
                // Each band row is cropped separately. Example: Left 10, Width 100, 2-byte
                // samples, 640 columns and 3 rows give position 20, length 200 and frameLength
                // 1280; row 0 copies source bytes 20-219 to target 0, and row 1 copies source
                // bytes 1300-1499 to target 200. The frame's rows and data size must match the
                // band count and data size given to the constructor, since the buffer is sized
                // from those.
                if (_boundingBox != null)
                {
                    int position = (int)(_boundingBox.Value.Left * (int)frame.DataType);
                    int length = (int)_boundingBox.Value.Width * (int)frame.DataType;  //Cut image normal regardless of density
                    int frameLength = frame.Columns.Value * (int)frame.DataType;
                    int positionTarget = 0;
                    for (int i = 0; i < frame.Rows.Value; i++)
                    {
                        frame.WriteToBufferInRowMajorFormat(_byteBuffer, position, positionTarget, length);
                        position += frameLength;        // Source buffer may be (extra) longer
                        positionTarget += length;
                    }
                }
                else
                {
                    frame.WriteToBufferInRowMajorFormat(_byteBuffer);
                }
            } else
            {
                // A null frame still writes a line of zeros, so line numbers in the file stay
                // aligned with the frames passed in.
                Array.Clear(_byteBuffer);
            }
            _fileStream.Write(_byteBuffer);
            _lineCount++;
        }

        public int WriteRawHeader(ZalneTiaHeader header)
        {
            if (header != null)
                return WriteRawHeader(header.CreateHeader());
            return 0;
        }

        public int WriteRawHeader(byte[] header)
        {
            // An empty header leaves the stream position untouched; in both cases the returned
            // length is what RawFileWriter stores as the header offset.
            if (header.Length > 0)
            {
                // Called before any frame, this leaves the stream just past the header, so frames
                // follow it; called later, the header bytes replace whatever was written at the
                // start.
                _fileStream.Seek(0, SeekOrigin.Begin);     // Start overwriting first line
                _fileStream.Write(header);
            }
            return header.Length;
        }

        /// <summary>
        /// Usage order: construct, call AddFrameToQueue any number of times, then end with Close or
        /// Finish.
        /// </summary>
        public class Live
        {
            private readonly RawFileFrameWriter _writer;
            private readonly Task _worker;

            /// <summary>
            /// Shared between the caller, who adds frames, and the worker task, which is the only
            /// consumer; frames are written in the order they were added.
            /// </summary>
            private readonly BlockingCollection<RawFrame> _rawFrames = new BlockingCollection<RawFrame>();

            public Live(string file, BandCount bandCount, LineWidth lineWidth, DataSize dataSize, ZalneTiaHeader header)
            {
                File = file;
                _writer = new RawFileFrameWriter(file, bandCount, lineWidth, dataSize);
                if (header != null)
                {
                    _writer.WriteRawHeader(header.CreateHeader());

                }
                // The worker is the only code that calls WriteFrame on _writer, so no locking is
                // needed; its loop ends once the queue is marked complete and empty.
                _worker = Task.Run(() =>
                {
                    foreach (var frame in _rawFrames.GetConsumingEnumerable())
                    {
                        _writer.WriteFrame(frame);

                    }
                });
            }

            public string File { get; }

            public void Close()
            {
                // After CompleteAdding, any further AddFrameToQueue throws
                // InvalidOperationException. The wait is capped at 30 seconds, the writer is then
                // disposed, and no header is rewritten here.
                _rawFrames.CompleteAdding();
                _worker.Wait(TimeSpan.FromSeconds(30));
                _writer.Dispose();
            }

            public void AddFrameToQueue(RawFrame frame)
            {
                _rawFrames.Add(frame);
            }

            /// <summary>
            /// The header is written after the queue has drained and before the writer is
            /// disposed, so it overwrites the start of the file.
            /// </summary>
            public FrameCount Finish(ZalneTiaHeader header)
            {
                _rawFrames.CompleteAdding();
                // Unlike Close, this waits without a time limit, so every queued frame is written
                // before the line count is read.
                _worker.Wait();
                if (header != null)
                    _writer.WriteRawHeader(header.CreateHeader());
                _writer.Dispose();
                return _writer.LineCount;
            }
        }

        private readonly FileStream _fileStream;
        private readonly SKRect? _boundingBox;

        public FrameCount LineCount => new FrameCount(_lineCount);
        private readonly byte[] _byteBuffer;

        public void Dispose()
        {
            if (_fileStream != null)
            {
                // Flush(true) asks the operating system to push its buffers to disk before the
                // handle is released.
                _fileStream.Flush(true);
                _fileStream.Dispose();
            }
        }
    }
}
