/*
 * Zeroes, in every band, the pixels of a measurement's RAW file that lie outside the samples of
 * chosen segmentation nodes. The nodes come from a workflow XML file and a semicolon-separated id
 * list. Each sample's shapes are drawn into a frame-by-column matrix, which may then be thinned
 * using the prediction RAW file, and all samples are merged into one inclusion matrix. Mask then
 * rewrites the RAW file in place, and the measurement records a PixelMask transform.
 */
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.RealTime.Segmentation;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Image;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Hardware.Device.Util;
using AbstractSegmentation = Jallavia.Breeze.Api.RealTime.Segmentation.AbstractSegmentation;
namespace Jallavia.Breeze.Api.MultiCamera.PostProcessing
{
    public class TransformMaskPixels
    {
        public static void TransformImages(IBreezeProgress progress, Measurement measurement, Hardware.Device.CommandArgs args)
        {
            progress.InfoText = "Applying pixel mask to " + measurement.Name;
            var workflow = new Entry.Workflows.RtWorkflow(args.GetValueOrThrowException("XmlFile"), 0);
            var nodes = workflow.AnalyseTree.GetNodesById(new List<string>(args.GetValueOrThrowException("SegIds").Split(";")));
            var rawHeader = measurement.RawFile.ReadHeader();
            // Rows are frames and columns are pixels, and every entry starts as false. Any pixel
            // not covered by a kept sample is therefore zeroed, and with no matching samples the
            // whole image is zeroed.
            bool[][] includedMatrix = RectangularArrays.ReturnRectangularBoolArray(rawHeader.FrameCount.Value, rawHeader.LineWidth.Value);
            // read predictionheader for segmented bands
            RawHeader? predictionRawHeader = null;
            List<Frames.RawFrame>? predictionFrames = null;
            // Without a prediction file, the sample shapes alone decide which pixels stay.
            if (measurement.PredictionRawFile.Exists)
            {
                predictionRawHeader = measurement.PredictionRawFile.ReadHeader();
                predictionFrames = measurement.PredictionRawFile.ReadFrames();
            }
            foreach (var node in nodes)
            {
                var samples = measurement.RootSample.GetSamples(node.Id);
                foreach (var sample in samples)
                {
                    bool[][] sampleMatrix = RectangularArrays.ReturnRectangularBoolArray(rawHeader.FrameCount.Value, rawHeader.LineWidth.Value);
                    var shapes = sample.SamplePath.Paths;
                    foreach (var shape in shapes)
                    {
                        var path = SamplePath.CreateGraphicsPath(shape);
                        var shapePixels = SamplePath.GetShapePixels(path);
                        foreach (var px in shapePixels)
                        {
                            // A shape pixel's Y indexes the frame and its X indexes the column.
                            sampleMatrix[px.Y][px.X] = true;
                        }
                    }
                    // further filter by segmentation
                    if (predictionFrames != null)
                    {
                        int band = predictionRawHeader.BandNames.GetBandLayer(node.Analyse, node.Factor);
                        // A negative layer means the prediction has no band for this node, so the
                        // sample is kept without filtering.
                        if (band >= 0)
                        {
                            // Normal segmentation drops sample pixels whose prediction value is 0,
                            // and an inverse one drops those whose value is 1. The value is
                            // truncated to int before the comparison.
                            var bitValue = ((AbstractSegmentation)node.Function).IsInverse ? 1 : 0;
                            for (int i = 0; i < predictionFrames.Count; i++)
                            {
                                var predictionFrame = predictionFrames[i];
                                // Only this sample's pixels are checked; they are merged into the
                                // shared matrix afterwards.
                                var row = sampleMatrix[i];
                                for (int j = 0; j < predictionFrame.Columns.Value; j++)
                                {
                                    if (row[j] && (int)predictionFrame[new Frames.WavelengthIndex(band), new Frames.PixelIndex(j)] == bitValue)
                                    {
                                        row[j] = false;
                                    }
                                }
                            }
                        }
                    }
                    // This merges the sample into the shared matrix as a union, so a pixel kept by
                    // any sample stays included.
                    for (int f = 0; f < sampleMatrix.Length; f++)
                    {
                        for (int j = 0; j < sampleMatrix[f].Length; j++)
                        {
                            if (sampleMatrix[f][j])
                            {
                                includedMatrix[f][j] = true;
                            }
                        }
                    }
                }
            }
            Mask(progress, measurement.RawFile, includedMatrix);
            // The recorded metadata is saved after the RAW file has been rewritten.
            measurement.MetaDataProperties.Add("Transform", "PixelMask");
            measurement.Save();
            measurement.CleanUp();
        }

        private static void Mask(IBreezeProgress progress, IRawFile rawFile, bool[][] includedMatrix)
        {
            // All frames are loaded first, so the source data is in memory before the writer opens
            // the same file for output.
            var frames = rawFile.ReadFrames();
            byte[] rawHeader = rawFile.ReadRawHeader();
            var header = rawFile.ReadHeader();
            int bandCount = header.BandCount.Value;
            int frameCount = header.FrameCount.Value;
            using var rawFileWriter = new RawFileFrameWriter(rawFile.File, header);
            // The original raw header bytes are written back first, unchanged.
            rawFileWriter.WriteRawHeader(rawHeader);
            progress.SetMaximumAndReset(frameCount);
            for (int i = 0; i < frameCount; i++)
            {
                var frame = frames[i];
                var row = includedMatrix[i];
                int length = frame.Columns.Value;
                for (int j = 0; j < length; j++)
                {
                    // An excluded pixel is set to 0 in every band, while included pixels keep
                    // their values.
                    if (!row[j])
                    {
                        for (int k = 0; k < bandCount; k++)
                        {
                            frame[new Frames.WavelengthIndex(k), new Frames.PixelIndex(j)] = 0;
                        }
                    }
                }
                rawFileWriter.WriteFrame(frame);
                progress.IncStep(1);
            }
        }
    }
}
