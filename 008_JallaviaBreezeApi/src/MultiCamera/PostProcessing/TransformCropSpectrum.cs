/*
 * Rewrites a measurement's RAW data so that only selected spectral bands remain. Mask treats the
 * listed bands as the ones to drop and keeps the rest, while Crop keeps exactly the listed bands.
 * Both pass the kept band indexes to Apply, which processes the main RAW file and, when both
 * exist, the dark and white references. For each file, frames are read one at a time, and a worker
 * pool calls Perform to copy the kept bands for separate column blocks in parallel. The result
 * goes to temp files that replace the target once writing ends. Per-file and per-frame state lives
 * in instance fields, which ApplyFile must set before the workers run.
 */
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Worker;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Breeze.Api.MultiCamera.PostProcessing
{
    public class TransformCropSpectrum : IWork
    {
        private RawFrame _currentSourceFrame;
        /// <summary>
        /// This output frame is created once per file and overwritten for every source frame before
        /// it is written.
        /// </summary>
        private RawFrame _currentMaskedFrame;
        /// <summary>
        /// Holds the source band index for each output layer, in output order.
        /// </summary>
        private int[] _bandKeeped;
        private int _lineWidth;
        private BlockLayout _blockLayout;

        public static void Mask(
            IBreezeProgress progress,
            Measurement measurement,
            Hardware.Device.CommandArgs arguments)
        {
            int[] band = GetBand(arguments.GetValueOrThrowException("Band"));
            // An empty Band value, or one made only of separators, leaves the measurement
            // unchanged.
            if (band.Length == 0)
            {
                return;
            }
            progress.InfoText = "Applying mask to " + measurement.Name;
            int size = measurement.RawFile.ReadHeader().BandNames.Count;
            // For example, five bands with Band "1;3" keeps [0, 2, 4].
            int[] bandKeeped = GetKeepedIndexes(band, size);
            string? outputFolder = arguments.GetValueOrNull("OutputFolder");
            // Without OutputFolder, the files are rewritten in the measurement's own folder.
            Apply(progress, measurement, bandKeeped, outputFolder ?? measurement.Folder);
        }

        public static void Crop(
            IBreezeProgress progress,
            Measurement measurement,
            Hardware.Device.CommandArgs arguments)
        {
            int[] band = GetBand(arguments.GetValueOrThrowException("Band"));
            if (band.Length == 0)
            {
                return;
            }
            progress.InfoText = "Applying crop to " + measurement.Name;
            string? outputFolder = arguments.GetValueOrNull("OutputFolder");
            // The listed indexes are used as given, so their order sets the output band order, and
            // a repeated index gives a repeated layer.
            Apply(progress, measurement, band, outputFolder ?? measurement.Folder);
        }

        /// <summary>
        /// Apply spectrum crop for all raw files in the measurement,
        /// including reference files if available.
        /// </summary>
        public static void Apply(
            IBreezeProgress progress, Measurement measurement, int[] bandKeeped, string outputFolder)
        {
            Directory.CreateDirectory(outputFolder);
            var origHeader = measurement.RawFile.ReadHeader();
            var bandNames = origHeader.BandNames.Keep(bandKeeped);
            progress.SetIndeterminate(true);
            var transformMask = new TransformCropSpectrum();
            transformMask.ApplyFile(progress, measurement.RawFile, bandNames, bandKeeped, outputFolder);
            // References are only processed as a pair; a measurement with just one of them gets
            // only its RAW file cropped.
            if (measurement.HasBothReferences)
            {
                transformMask.ApplyFile(progress, measurement.DarkReference, bandNames, bandKeeped, outputFolder);
                transformMask.ApplyFile(progress, measurement.WhiteReference, bandNames, bandKeeped, outputFolder);
            }
            // Metadata is updated and saved only for an in-place run. Writing elsewhere leaves the
            // measurement's own files and properties as they were.
            if (measurement.Folder == outputFolder)
            {
                // ApplyFile updated the raw file's cached header, so this is the count after the crop.
                measurement.MetaDataProperties.Add("Wavelength", origHeader.BandCount.Value.ToString());
                measurement.MetaDataProperties.Add("Transform", "SpectrumMask");
                measurement.Save();
                measurement.CleanUp();
            }
        }

        /// <summary>
        /// Read source file frame-by-frame, copy kept layers in parallel blocks, write to temp file.
        /// </summary>
        private void ApplyFile(
            IBreezeProgress progress, IRawFile rawFile,
            BandNames adjustedBandNames, int[] bandKeeped, string outputFolder)
        {
            _bandKeeped = bandKeeped;
            string filePath = rawFile.GetTargetPath(outputFolder);
            string hdrPath = Path.ChangeExtension(filePath, ".hdr");
            // Frames and header go to .tmp files first and are moved over the targets only after
            // both are complete.
            string tempPath = filePath + ".tmp";
            string hdrTempPath = hdrPath + ".tmp";

            byte[] rawHeader = rawFile.ReadRawHeader();
            var header = rawFile.ReadHeader();
            _lineWidth = header.LineWidth.Value;
            int origFrameCount = header.FrameCount.Value;

            var adjustedBandCount = new BandCount(bandKeeped.Length);
            // UFLOAT16 data is written as FLOAT32; every other data size is kept as it is.
            var adjustedDataSize = header.DataSize == DataSize.UFLOAT16 ? DataSize.FLOAT32 : header.DataSize;
            _currentMaskedFrame = RawHelper.CreateFrame(adjustedDataSize, adjustedBandCount, header.LineWidth, adjustedBandNames);
            progress.SetMaximumAndReset(origFrameCount);
            
            // Uses one worker per processor, capped by the line width and never fewer than one.
            // For example, 8 processors with width 640 give 8 workers, and width 3 gives 3.
            int workerCount = Math.Max(1, Math.Min(Environment.ProcessorCount, _lineWidth));
            using var rtWorkers = new RtWorkers(workerCount);
            _blockLayout = new BlockLayout(header.LineWidth, workerCount);

            try
            {
                using var outWriter = new RawFileFrameWriter(
                    tempPath, adjustedBandCount, header.LineWidth, adjustedDataSize);
                
                // The source's raw header bytes are copied unchanged ahead of the frames.
                outWriter.WriteRawHeader(rawHeader);

                foreach (RawFrame srcFrame in rawFile.ReadSingleFrameIterator())
                {
                    _currentSourceFrame = srcFrame;
                    // Each block index runs Perform on a worker, which fills that block's columns
                    // of _currentMaskedFrame from _currentSourceFrame.
                    rtWorkers.Apply(this, _blockLayout.GetBlockCount());
                    outWriter.WriteFrame(_currentMaskedFrame);
                    progress.IncStep(1);
                }
            }
            finally
            {
                // Both frame references are cleared so they are not held after the file is
                // finished or after a failure.
                _currentSourceFrame = null;
                _currentMaskedFrame = null;
            }

            // These updates are made to the header object read from rawFile, which is then written
            // to the temp header path.
            header.BandCount = adjustedBandCount;
            header.BandNames = adjustedBandNames;
            header.DataSize = adjustedDataSize;
            RawFileHeaderWriter.WriteHeader(header, hdrTempPath);

            File.Move(tempPath, filePath, overwrite: true);
            File.Move(hdrTempPath, hdrPath, overwrite: true);
        }

        /// <summary>
        /// Copies kept band layers for a single pixel block.
        /// Typed path for FloatFrame/ByteFrame/ShortFrame uses Span.CopyTo; other frame kinds fall back to indexer.
        /// </summary>
        public void Perform(int threadId, int blockIndex)
        {
            // A block covers count columns starting at start, taken from the layout built in
            // ApplyFile, and the same range is copied for every kept band.
            int start = _blockLayout.Offsets[blockIndex];
            int count = _blockLayout.GetBlockWidth(new BlockIndex(blockIndex));
            for (int destLayer = 0; destLayer < _bandKeeped.Length; destLayer++)
            {
                // Each band fills a run of _lineWidth values in the frame. For example, with width
                // 100, kept [2, 5], block start 50 and count 25, layer 1 reads elements 550..574
                // and writes 150..174.
                int sourceOffset = (_bandKeeped[destLayer] * _lineWidth) + start;
                int destOffset = (destLayer * _lineWidth) + start;
                // The span copies need the source and destination to be the same frame type. A
                // UFLOAT16 source with its FLOAT32 output frame therefore takes the indexer
                // fallback below.
                if (_currentSourceFrame is FloatFrame srcFloat && _currentMaskedFrame is FloatFrame dstFloat)
                {
                    srcFloat.OrigLine.AsSpan(sourceOffset, count).CopyTo(dstFloat.OrigLine.AsSpan(destOffset, count));
                }
                else if (_currentSourceFrame is ShortFrame srcShort && _currentMaskedFrame is ShortFrame dstShort)
                {
                    srcShort.OrigLine.AsSpan(sourceOffset, count).CopyTo(dstShort.OrigLine.AsSpan(destOffset, count));
                }
                else if (_currentSourceFrame is ByteFrame srcByte && _currentMaskedFrame is ByteFrame dstByte)
                {
                    srcByte.OrigLine.AsSpan(sourceOffset, count).CopyTo(dstByte.OrigLine.AsSpan(destOffset, count));
                }
                else
                {
                    // Fallback: element-by-element copy for other frame kinds
                    for (int x = 0; x < count; x++)
                    {
                        _currentMaskedFrame[destOffset + x] = _currentSourceFrame[sourceOffset + x];
                    }
                }
            }
        }

        /// <summary>
        /// Parses a semicolon-separated list of band indexes; empty entries are skipped, so an
        /// empty text gives an empty list.
        /// </summary>
        private static int[] GetBand(string bandStr)
        {
            string[] split = bandStr.Split(";", StringSplitOptions.RemoveEmptyEntries);
            int[] band = new int[split.Length];
            for (int i = 0; i < split.Length; i++)
            {
                band[i] = RtDataFormat.ToNumberInt(split[i]);
            }
            return band;
        }

        /// <summary>
        /// Returns, in ascending order, every index below size that is not in mask; mask entries
        /// that are out of range or repeated have no effect.
        /// </summary>
        private static int[] GetKeepedIndexes(int[] mask, int size)
        {
            var masked = new HashSet<int>(mask);
            var keepedIndexes = new List<int>();
            for (int i = 0; i < size; i++)
            {
                if (!masked.Contains(i))
                {
                    keepedIndexes.Add(i);
                }
            }
            return keepedIndexes.ToArray();
        }
    }
}
