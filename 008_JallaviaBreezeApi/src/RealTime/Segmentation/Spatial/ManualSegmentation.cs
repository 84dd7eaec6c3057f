/*
 * Turns the selection paths stored on a measurement's samples into segmented objects, one object
 * per sample. Perform walks the samples under each child of the root sample and skips those bound
 * to a different segmentation id. For each remaining sample it rasterises every path, clips the
 * pixels to the base area's bounding box and to the frame width and frame count, and marks them in
 * one reused matrix. It then finds connected areas there, moves them back to image coordinates,
 * merges them, and folds all objects of the sample into its first one. The "minarea" value filters
 * paths before and after clipping.
 */
using System;
using System.Collections.Generic;
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Entry.Samples;
using static Jallavia.Breeze.Api.Entry.Samples.SamplePath;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using SkiaSharp;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util.Image;
using Jallavia.Breeze.Api.Util.Type;

namespace Jallavia.Breeze.Api.RealTime.Segmentation.Spatial
{
    public class ManualSegmentation : AbstractSegmentation
    {
        /// <summary>
        /// Minimum pixel count a path must reach; with the default of 0 the size checks pass for
        /// any path that keeps at least one pixel after clipping.
        /// </summary>
        private readonly NumberParameter minAreaParameter;
        
        public ManualSegmentation(AbstractSegmentationInfo info) : base(info)
        {
            AddParameter(minAreaParameter = new NumberParameter("minarea", 0));
            AddParameter(new TextParameter("category"));
            AddParameter(new TextParameter("class"));

            AddOutput("value");
        }

        public override SpatialObjectList Perform(RtFramesAndRefs framesAndRefs, ISpatialObject baseArea,
            string segmentationId)
        {
            RtRectangle bounds = baseArea.BoundingBox;
            int xMin = bounds.X;
            int yMin = bounds.Y;
            // The maxima are exclusive: X = 10 and Width = 5 give xMax = 15, so only columns 10 to
            // 14 are accepted below.
            int xMax = xMin + bounds.Width;
            int yMax = yMin + bounds.Height;

            int minArea = minAreaParameter.ValueInt;

            SpatialObjectList objectList = new SpatialObjectList();

            // Merge mode passed to MergeHelper when the areas found for one path are merged.
            ObjectModes mergeObjectMode = new ObjectModes(ObjectMode.Border);

            Measurement? measurement = framesAndRefs.Measurement;

            using SegmentationMatrix segmentationMatrix = new SegmentationMatrix(CameraId, segmentationId, 0, 0);

            // Without a measurement there are no samples to read, so the result is an empty list.
            if (measurement == null)
            {
                return objectList;
            }

            Sample rootSample = measurement.RootSample;

            RtFrameStackList frames = framesAndRefs.Frames;
            LineWidth width = frames.Width;
            // The clipping check below uses the frame count as the upper limit for y, so each row
            // index must name an existing frame.
            int frameCount = frames.Count;

            for (int i = 0; i < rootSample.ChildCount; i++)
            {
                rootSample.ChildList[i].ForEverySample(sample =>
                {
                    string? currSegmentationId = sample.SegmentationId;
                    // A sample with no segmentation id is used by every segmentation; only a
                    // sample bound to another id is skipped.
                    if (currSegmentationId != null && !segmentationId.Equals(currSegmentationId))
                    {
                        return;
                    }

                    List<SelectionPath> paths = sample.SamplePath.Paths;
                    // Gathers the objects from all paths of the current sample so they can be
                    // combined into one object after the loop.
                    RtObjectIdentificationHelper.RtIdentifiedObjectList currentObjectList = new(null);
                    foreach (SelectionPath path in paths)
                    {
                        SKPath graphicsPath = SamplePath.CreateGraphicsPath(path);
                        IList<RtPixel> shapePixels = SamplePath.GetShapePixels(graphicsPath);
                        
                        // First size check, done on the raw shape before any clipping or matrix
                        // work.
                        if (shapePixels.Count < minArea)
                        {
                            continue;
                        }

                        SKRect bound = graphicsPath.Bounds;
                        
                        int pixelCount = 0;
                        int padding = 0;
                        int left = (int)bound.Left;
                        int top = (int)bound.Top;

                        // The matrix is sized to the path's bounds, rounded up: a height of 10.3
                        // gives 11 rows.
                        segmentationMatrix.Resize((int)Math.Ceiling(bound.Height), (int)Math.Ceiling(bound.Width));

                        // These offsets map image coordinates to matrix indices: with left = 120
                        // and a Padding of 1, pixel x = 120 lands in column 1.
                        int horizontalOffset = segmentationMatrix.Padding - left;
                        int verticalOffset = segmentationMatrix.Padding - top;

                        int[][] foundMatrix = segmentationMatrix.Data;

                        foreach (RtPixel pixel in shapePixels)
                        {
                            int x = pixel.X;
                            int y = pixel.Y;
                            if (x < xMin || x >= xMax || y < yMin || y >= yMax
                                || x >= width.Value || y >= frameCount)
                            {
                                continue;
                            }

                            foundMatrix[y + verticalOffset][x + horizontalOffset] = 1;
                            pixelCount++;
                        }

                        // Second size check on the clipped count; the zero test matters when
                        // minArea is 0, where the second comparison alone would never reject an
                        // empty path.
                        if (pixelCount == 0 || pixelCount < minArea)
                        {
                            continue;
                        }

                        RtObjectIdentificationHelper.RtIdentifiedObjectList objectCollection
                            = RtObjectIdentificationHelper.IdentifyAreas(
                                segmentationMatrix,
                                padding,
                                minArea,
                                int.MaxValue);
                        // Moves each found area by the path's left and top corner.
                        foreach (ISpatialObject rtObject in objectCollection)
                        {
                            ((RtIdentifiedObject)rtObject).PointList.Translate(left, top);
                        }

                        RtObjectIdentificationHelper.RtIdentifiedObjectList newObjectList = MergeHelper.AnalyseObjects(
                            segmentationMatrix.GetPool(), objectCollection,
                            SegmentationParameter.SeparateOption.SeparateEnum.MergeAll,
                            mergeObjectMode);
                        currentObjectList.AddRange(newObjectList);
                    }

                    // The first object takes the points and paths of all the others, so each
                    // sample yields a single object, which is then analysed once with the sample's
                    // object modes.
                    if (currentObjectList.Count > 0)
                    {
                        RtIdentifiedObject rtObject = (RtIdentifiedObject)currentObjectList[0];
                        for (int i = 1; i < currentObjectList.Count; i++)
                        {
                            RtIdentifiedObject toSave = (RtIdentifiedObject)currentObjectList[i];

                            rtObject.PointList.AddRange(toSave.PointList);
                            rtObject.Path.Add(toSave.Path!);
                        }

                        rtObject.AnalyseObject(ObjectModes, true);
                        objectList.Add(rtObject);
                    }
                });
            }

            return objectList;
        }
    
        /// <summary>
        /// Factory that creates this segmentation and reports the class name as its name.
        /// </summary>
        public class Info : AbstractSegmentationInfo
        {
            public override AbstractBreezeFunction CreateFunction()
            {
                return new ManualSegmentation(this);
            }

            public override string Name => typeof(ManualSegmentation).Name;
        }
    }
}
