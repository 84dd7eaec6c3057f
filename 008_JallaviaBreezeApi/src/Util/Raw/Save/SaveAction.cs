/*
 * Finalizes a measurement from state placed in its properties. The binary header is brought up to
 * date first, and then the dark and white references are written. Raw data comes from writing
 * every frame or from finishing the live writer and moving its file into place, and the text
 * header follows. The thumbnail is written, a prediction file is added when model frames exist,
 * and OnSave fires last. An early return happens when live raw data is expected but its file is
 * missing; in that case nothing is saved and OnSave is not called.
 */
using System.Text;
using SkiaSharp;
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime;
using Jallavia.Breeze.Api.Util.Measure;
using Jallavia.Breeze.Api.Util.Raw.ImageWriter;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;

namespace Jallavia.Breeze.Api.Util.Raw.Save;


public class SaveAction
{
    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

    public RawHeader RawHeader { get; internal set; }
    
    public Measurement Measurement { get; internal set; }
    
    public RtFramesAndRefs FramesAndRefs { get; internal set; }
    
    public MaxValueForVisualization MaxValueForVisualization { get; internal set; }
    public RtWorkflow.ImageHistogram Histogram { get; internal set; }
    
    public RawFileFrameWriter.Live LiveWriter { get; internal set; }
    
    public MeasurementWriter.MeasurementLiveImageWriter LiveImageWriter { get; internal set; }
    
    public Action<Measurement> OnSave { get; internal set; }
    
    public bool SaveRawData { get; internal set; }
    
    public RgbBands AlignedRgbBands { get; internal set; }
    
    public ZalneTiaHeader ZalneTiaHeader { get; internal set; }


    public void SaveToDisk(RtWorkflow workflow)
    {
        if (SaveRawData && LiveWriter != null)
        {
            if (!File.Exists(LiveWriter.File))
            {
                Logger.Warn("Live writer file does not exists");
                return;
            }
        }
        // A frame bounding box narrows the header's line width. That width is used later by the
        // raw writer and the thumbnail writer.
        var framesBoundingBox = FramesAndRefs.Frames.BoundingBox;
        if (framesBoundingBox != null)
        {
            RawHeader.LineWidth = new LineWidth((int)framesBoundingBox.Value.Width);
        }

        var folder = Path.GetDirectoryName(RawHeader.File);
        var isMerged = MultiCamera.MultiCamera.IsMerged(FramesAndRefs.MultiCameraMode);
        var useCompressedReferences = workflow.UseCompressedReferences;
        if (ZalneTiaHeader != null)
        {
            // The average dark frame is copied into both background arrays. Array.Copy throws if
            // either header array is shorter than that frame.
            if (FramesAndRefs.DarkReference != null && FramesAndRefs.AverageDarkReference != null)
            {
                Array.Copy(FramesAndRefs.AverageDarkReference.OrigArray, ZalneTiaHeader.background, FramesAndRefs.AverageDarkReference.OrigArray.Length);
                Array.Copy(FramesAndRefs.AverageDarkReference.OrigArray, ZalneTiaHeader.backgroundLast, FramesAndRefs.AverageDarkReference.OrigArray.Length);
                ZalneTiaHeader.numberOfBackground = FramesAndRefs.DarkReference.Count;
            }
            else
            {
                ZalneTiaHeader.numberOfBackground = 0;
            }
            if(FramesAndRefs.Camera != null)
            {
                ZalneTiaHeader.temperature_end = FramesAndRefs.Camera.Temperature;
                ZalneTiaHeader.frames_skipped_at_start = (uint)Measurement.MetaDataProperties.GetNumberInt("FramesIgnored");
            }
            ZalneTiaHeader.numberOfFrames = FramesAndRefs.Frames.Count;
            ZalneTiaHeader.acquisition_stoptime = ZalneTiaHeader.Hyspextime_t.Now;
        }

        // The references are written before the raw data, so they are saved even if raw writing
        // later throws.
        WriteReference(FramesAndRefs.DarkReference, FramesAndRefs.AverageDarkReference, workflow, framesBoundingBox, folder, isMerged, useCompressedReferences, MaxValueForVisualization);
        WriteReference(FramesAndRefs.WhiteReference, FramesAndRefs.AverageWhiteReference, workflow, framesBoundingBox, folder, isMerged, useCompressedReferences, MaxValueForVisualization);

        if (SaveRawData)
        {
            if (LiveWriter == null)
            {
                // Without a live writer, the binary header, if any, is written first, and then
                // every frame's camera data in order.
                using (var rffw = new RawFileFrameWriter(Measurement.RawFile.File, RawHeader, framesBoundingBox))
                {
                    if (ZalneTiaHeader != null)
                    {
                        rffw.WriteRawHeader(ZalneTiaHeader.CreateHeader());
                    }
                    FramesAndRefs.Frames.ForEach(fs => rffw.WriteFrame(fs.CameraFrame));
                }
            }
            else
            {
                // The live writer's frame count replaces the header's count. Its temporary file
                // then overwrites any existing raw file.
                RawHeader.FrameCount = LiveWriter.Finish(ZalneTiaHeader);
                Measurement.MetaDataProperties.Add("Frames", RawHeader.FrameCount.Value);
                File.Move(LiveWriter.File, Measurement.RawFile.File, true);
            }

            if (useCompressedReferences)
            {
                var wtr = FramesAndRefs.WhiteReference?.ThumbnailPngFile;
                // File.Exists returns false for null, so a missing reference or thumbnail skips
                // the move.
                if(File.Exists(wtr))
                {
                    File.Move(wtr , Measurement.WhiteReference.ThumbnailPngFile, true);
                }
                var dtr = FramesAndRefs.DarkReference?.ThumbnailPngFile;
                if(File.Exists(dtr))
                {
                    File.Move(dtr , Measurement.DarkReference.ThumbnailPngFile, true);
                }
            }
            var utcTicks = FramesAndRefs.Frames?.GetFirstOrNull()?.UtcTicks;
            if (utcTicks != null)
            {
                // When there are no frames, the header keeps its existing acquisition time.
                RawHeader.AcquisitionTime = new DateTime(utcTicks.Value, DateTimeKind.Utc);
            }
            RawHeader.Description = AddHeaderValuesToDescription(workflow, Measurement, RawHeader, ZalneTiaHeader);
            // The text header is written last, after the frame count, time and description are
            // final.
            RawFileHeaderWriter.WriteHeader(RawHeader);
        }

        if (LiveImageWriter == null)
        {
            var writer = new MeasurementImageWriter(RawHeader.LineWidth, AlignedRgbBands, MaxValueForVisualization, Histogram, framesBoundingBox);
            writer.Write(Measurement, FramesAndRefs.Frames);
        }
        else
        {
            // The live image writer already holds the rows and only needs the frame count to
            // finish.
            LiveImageWriter.Finish(Measurement, FramesAndRefs.Frames.Count);
        }
        if (FramesAndRefs.Frames.HasModelFrames)
        {
            PredictionRawAndHeaderFileWriter.WriteRawFileAndHeader(Measurement.PredictionRawFile, FramesAndRefs);
        }
        
        OnSave?.Invoke(Measurement);
    }
    
    /// <summary>
    /// Does nothing for a null reference. Merged or compressed saves store only the averaged frame,
    /// with a frame count of 1. Otherwise every stored frame is read back and rewritten.
    /// </summary>
    static void WriteReference(SpectralReference reference, FloatFrame? average, RtWorkflow workflow, SKRect? boundingBox, string folder, bool isMerged, bool useCompressedReferences, MaxValueForVisualization maxValueForVisualization)
    {
        if (reference == null) return;
        var rawHeader = reference.ReadHeader();
        IEnumerable<RawFrame> frames;
        if (isMerged || useCompressedReferences)
        {
            frames = new[] { average };
            rawHeader = new RawHeader(average, new FrameCount(1));
        }
        else
        {
            frames = reference.ReadSingleFrameIterator(null, 0, true);
        }
        // Pass ZalneTia header from reference if available
        var refZalneTiaHeader = reference.ZalneTiaHeader;
        
        RawFileWriter.WriteFramesAndHeader(
            folder, 
            reference.Type().Equals(SpectralReference.ReferenceType.Dark) ? "darkref_measurement" : "whiteref_measurement", 
            rawHeader, 
            frames, 
            rawHeader.BandNames, 
            rawHeader.RgbBands, 
            AddHeaderValuesToDescription(workflow, rawHeader, refZalneTiaHeader), 
            boundingBox,
            isMerged ? null : reference.ReferenceTarget,
            0,
            refZalneTiaHeader,
            rawHeader.DataIgnoreValue);
        // Compressed, unmerged references also get a thumbnail built from their individual frames
        // with a fixed histogram setting.
        if (useCompressedReferences && !isMerged)
        {
            var refImage = new ReferenceImageWriter(rawHeader, maxValueForVisualization, new RtWorkflow.ImageHistogram(0.01, 10000, true));
            refImage.Write(reference, reference.ReadSingleFrameIterator(null, 0, true));
        }
    }


    /// <summary>
    /// Without a measurement, the name and comment entries are left out.
    /// </summary>
    public static string AddHeaderValuesToDescription(RtWorkflow workflow, RawHeader rawHeader, ZalneTiaHeader binaryHeader)
    {
        return AddHeaderValuesToDescription(workflow, null, rawHeader, binaryHeader);
    }
    /// <summary>
    /// Adds workflow and binary header metadata to the description.
    /// </summary>
    /// <param name="workflow">Currently selected workflow.</param>
    /// <param name="measurement"></param>
    /// <param name="rawHeader">Raw file header metadata.</param>
    /// <param name="zalneTiaHeader">Binary header metadata (created by ZalneTiaHeader.CreateHeader()).</param>
    public static string AddHeaderValuesToDescription(RtWorkflow workflow, Measurement measurement, RawHeader rawHeader, ZalneTiaHeader zalneTiaHeader)
    {
        var description = new Description(rawHeader.Description);
        description.Set("Project id", workflow.ProjectId);
        if (measurement != null)
        {
            description.Set("Measurement", StringHelper.FormatDescriptionText(measurement.Name));
            var comment = workflow.CommentList.Comments.LastOrDefault()?.TextContent;
            if (!string.IsNullOrWhiteSpace(comment))
            {
                description.Set("Comment", StringHelper.FormatDescriptionText(comment));
            }
        }
        if (zalneTiaHeader != null)
        {
            var descriptionBuilder = new StringBuilder(description.ToString());
            ZalneTiaHelper.AddHeaderValuesToDescription(descriptionBuilder, zalneTiaHeader, rawHeader.GetDescriptionData().CameraMode);
            return descriptionBuilder.ToString();
        }
        return description.ToString();
    }
}
