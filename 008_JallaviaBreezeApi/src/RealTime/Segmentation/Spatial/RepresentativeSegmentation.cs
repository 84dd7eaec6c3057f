/*
 * Picks representative points inside a base area by one of eight methods chosen by the method
 * index, then turns each point into a dim-sized block of area pixels and returns these blocks as
 * identified objects. The spatial methods (evenly, random, gaussian) work on a byte mask of the
 * bounding box built by Matrix: 0 means outside the area, 1 means present, and higher values mark
 * pixels already taken. The spectral methods read the reference-or-raw frame list through PCA,
 * spectral centroids or k-means. Init must run before Perform, because it rejects a point count
 * below 1 and, for spectral methods, requires the workflow to support sample averages.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.ML.Clustering;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Image;
using MathNet.Numerics.LinearAlgebra;
using Jallavia.Breeze.Api.Util.Pca.MarengoTodeschini;
using Jallavia.Breeze.Api.ML.Clustering.Utils;
using Jallavia.Breeze.Api.ErrorHandling;

namespace Jallavia.Breeze.Api.RealTime.Segmentation.Spatial
{
    /// <summary>
    /// Segmentation function that selects representative points within an existing spatial area.
    /// The selection method controls where the points are placed: evenly across the area,
    /// randomly, based on spectral similarity, or by other spectral criteria.
    /// </summary>
    public class RepresentativeSegmentation : AbstractSegmentation
    {
        /// <summary>
        /// Maximum number of tries to pick a point when using gaussian random sampling
        /// before falling back to uniform random sampling.
        /// </summary>
        public const int MaxTriesGaussian = 1000;
        private readonly MethodParameter methodParameter;
        private readonly NumberParameter numberParameter;
        private readonly BoolParameter uniqueParameter;
        private readonly NumberParameter numberOfClustersParameter;
        private readonly TextParameter appliesToParameter;
        private readonly TextParameter dimParameter;
        /// <summary>
        /// Holds the second value of the last polar-method pair so the next NextGaussian call
        /// returns it without drawing again; because it lives on the instance, it carries over
        /// between Perform calls, so gaussian results also depend on earlier calls even though
        /// Random is seeded with 0.
        /// </summary>
        private bool haveNextNextGaussian;
        private double nextNextGaussian;

        /// <summary>
        /// Descriptor class for <see cref="RepresentativeSegmentation"/>.
        /// </summary>
        public class Info : AbstractSegmentationInfo
        {
            /// <inheritdoc/>
            public override AbstractBreezeFunction CreateFunction()
            {
                return new RepresentativeSegmentation(this);
            }

            /// <inheritdoc/>
            public override string Name => "RepresentativeSegmentation";
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RepresentativeSegmentation"/> class.
        /// Adds parameters for method, number of points, unique, dimensions, clusters, and applies to.
        /// </summary>
        /// <param name="info">Function descriptor containing metadata about the function.</param>
        public RepresentativeSegmentation(AbstractSegmentationInfo info) : base(info)
        {
            // The method defaults to index 1 (random) in MethodParameter, while number defaults to
            // 0, so Init throws unless the number is set explicitly.
            AddParameter(methodParameter = new MethodParameter());
            AddParameter(numberParameter = new NumberParameter("number", 0));
            AddParameter(uniqueParameter = new BoolParameter("unique", false));
            // Perform reads this value through GridInt as dim[0] for the block width and dim[1]
            // for the block height around each point; "1x1" keeps only the point's own pixel.
            AddParameter(dimParameter = new TextParameter("dim", "1x1"));
            AddParameter(numberOfClustersParameter = new NumberParameter("clusters", 2));
            AddParameter(appliesToParameter = new TextParameter("appliesTo", "all"));
            AddOutput("value");
        }

        /// <summary>
        /// Gets the number of representative points to select.
        /// </summary>
        public NumberParameter Number => numberParameter;

        /// <summary>
        /// Gets the selection method parameter.
        /// </summary>
        public MethodParameter Method => methodParameter;

        /// <summary>
        /// Gets the unique flag. When true, each point source pixel is used at most once.
        /// </summary>
        public BoolParameter Unique => uniqueParameter;

        /// <inheritdoc/>
        public override string AppliesTo => appliesToParameter.ValueStr;

        /// <inheritdoc/>
        public override void Init(RtWorkflow workflow, WorkflowInfo workflowInfo, FunctionTreeNode node, RtModuleHolder holder)
        {
            base.Init(workflow, workflowInfo, node, holder);

            // Spectral methods
            if (methodParameter.Index >= 3)
            {
                workflow.EnsureSampleAverageSupportedForSegmentation();
            }

            if (numberParameter.GetValueInt() < 1)
            {
                throw new CodedException(CodedMessage.ParameterError, "Number of representative spectrum must be atleast 1", null, LogType.Error);
            }
        }

        /// <inheritdoc/>
        public override SpatialObjectList Perform(RtFramesAndRefs framesAndRefs, ISpatialObject baseArea, string segmentationId)
        {
            int maximumNumberOfRepresentativeInput = numberParameter.GetValueInt();
            int method = methodParameter.Index;
            bool unique = uniqueParameter.ValueBool;
            int[] dim = dimParameter.GridInt();

            // EvenlySpread and Random raise values in this mask to mark taken pixels, but the
            // block loop below only tests for values above 0, so marked pixels still count as
            // inside the area.
            byte[,] matrix = Matrix(baseArea);

            List<Point> pointList;
            switch (method)
            {
                case 0: // evenly
                    pointList = EvenlySpread(baseArea, matrix, maximumNumberOfRepresentativeInput, unique);
                    break;
                case 1: // random
                    pointList = Random(baseArea, matrix, maximumNumberOfRepresentativeInput, false, unique);
                    break;
                case 2: // gaussian
                    pointList = Random(baseArea, matrix, maximumNumberOfRepresentativeInput, true, unique);
                    break;
                case 3: // binning
                    // Binning and space filling differ only in the iteration count passed to the
                    // sample selection: 0 for binning and 100 for space filling.
                    pointList = SpectralBinning(baseArea, framesAndRefs.Frames.ReferenceOrRawFrameList(), maximumNumberOfRepresentativeInput, 0);
                    break;
                case 4: // spacefilling
                    pointList = SpectralBinning(baseArea, framesAndRefs.Frames.ReferenceOrRawFrameList(), maximumNumberOfRepresentativeInput, 100);
                    break;
                case 5: // representative
                    pointList = SpectralRepresentative(baseArea, framesAndRefs.Frames.ReferenceOrRawFrameList(), maximumNumberOfRepresentativeInput);
                    break;
                case 6: // kmeans
                    // Here number is applied per cluster, so the result can hold up to number
                    // times the cluster count.
                    pointList = SpectralClustering(baseArea, framesAndRefs.Frames.ReferenceOrRawFrameList(), maximumNumberOfRepresentativeInput, numberOfClustersParameter.GetValueInt());
                    break;
                case 7: // centroid
                    pointList = SpectralCentroid(baseArea, framesAndRefs.Frames.ReferenceOrRawFrameList(), maximumNumberOfRepresentativeInput);
                    break;
                default:
                    // An unknown index yields no points, so Perform returns an empty list.
                    pointList = new List<Point>();
                    break;
            }

            SpatialObjectList spatialObjectList = new SpatialObjectList();

            RtRectangle regionBB = baseArea.BoundingBox;
            int width = dim[0];
            int height = dim[1];
            // Centers the block on the point. With 3x3, minx is 1 and offsets run from -1 to 1.
            // With 2x2, minx is also 1, but offsets run from -1 to 0, so even sizes extend toward
            // lower x and y.
            int minx = width / 2;
            int miny = height / 2;

            foreach (Point representativeInput in pointList)
            {
                RtIdentifiedObject obj = new RtIdentifiedObject(0)
                {
                    Label = representativeInput.Label
                };

                for (int y = 0; y < height; y++)
                {
                    // Converts the absolute point to mask coordinates relative to the bounding
                    // box. Block pixels outside the box, or where the mask is 0, are dropped, so
                    // each block is clipped to the area.
                    int fy = representativeInput.Y - regionBB.Y + y - miny;
                    if (fy >= 0 && fy < matrix.GetLength(1))
                    {
                        for (int x = 0; x < width; x++)
                        {
                            int fx = representativeInput.X - regionBB.X + x - minx;
                            if (fx >= 0 && fx < matrix.GetLength(0))
                            {
                                if (matrix[fx, fy] > 0)
                                {
                                    obj.Add(fx + regionBB.X, fy + regionBB.Y);
                                }
                            }
                        }
                    }
                }

                // Blocks left with no pixels are discarded, so the output can hold fewer objects
                // than points; a point chosen twice yields two identical objects.
                if (obj.PixelCount > 0)
                {
                    obj.AnalyseObject(ObjectModes, false);
                    spatialObjectList.Add(obj);
                }
            }

            return spatialObjectList;
        }

        private static List<Point> EvenlySpread(ISpatialObject baseArea, byte[,] matrix, int number, bool unique)
        {
            List<Point> objectList = new List<Point>();

            RtRectangle bb = baseArea.BoundingBox;

            // The starting grid step makes a grid over the box of about number cells; later passes
            // halve it to reach more pixels.
            float ratio = CalcRatio(bb.Width, bb.Height, number);
            // With unique, each area pixel can be taken once, so the target is capped at
            // PixelCount; without the cap the loop below could not end.
            int finalNumber = unique ? Math.Min(number, baseArea.PixelCount) : number;
            while (objectList.Count < finalNumber)
            {
                AddEvenly(objectList, matrix, bb, ratio, number, unique);
                // Each pass walks a finer grid. For example, a ratio of 3 becomes 1.5 and then
                // 0.75, after which AddEvenly clamps both steps to 1 and visits every pixel.
                // Without unique, repeated passes take the same pixels again.
                if (ratio > 1) ratio /= 2;
            }

            return objectList;
        }

        private static void AddEvenly(List<Point> objectList, byte[,] matrix, RtRectangle bb, float ratio, int number, bool unique)
        {
            // Both expressions reduce to ratio, up to float rounding, and are floored at 1. yinc
            // steps along the width (x) and xinc along the height (y). With ratio 4, samples fall
            // at offsets 2, 6, 10 and so on in each direction.
            float yinc = MathF.Max(1, (bb.Width / (bb.Width / ratio)));
            float xinc = MathF.Max(1, (bb.Height / (bb.Height / ratio)));

            float offset = xinc / 2;
            while (offset < bb.Height)
            {
                int ly = (int)offset;
                float offset2 = yinc / 2;
                while (offset2 < bb.Width)
                {
                    int lx = (int)offset2;
                    if (matrix[lx, ly] > 0)
                    {
                        // A mask value of 1 means the pixel has not been taken; taking it raises
                        // the value, so with unique it is skipped on later passes, while without
                        // unique the value keeps counting picks.
                        if (!unique || matrix[lx, ly] <= 1)
                        {
                            matrix[lx, ly]++;
                            objectList.Add(new Point(bb.X + lx, bb.Y + ly));
                            // Stops mid-grid as soon as the requested count is reached, so a
                            // partial pass favours rows with smaller y.
                            if (objectList.Count == number)
                            {
                                return;
                            }
                        }
                    }

                    offset2 += yinc;
                }

                offset += xinc;
            }
        }

        /// <summary>
        /// Calculates the ratio used to steps in evenly spread and initial attempt in random.
        /// </summary>
        /// <param name="width">Width of the region to select points from.</param>
        /// <param name="height">Height of the region to select points from.</param>
        /// <param name="number">Target number of points to select.</param>
        /// <returns>A ratio value.</returns>
        public static float CalcRatio(int width, int height, int number)
        {
            // Returns the smallest whole ratio for which (width/ratio)·(height/ratio) ≤ number.
            // For a 100×50 box and 20 points: ratio 15 gives 6.67·3.33 ≈ 22.2, still above 20, and
            // ratio 16 gives 6.25·3.125 ≈ 19.5, so the result is 16.
            float ratio = 1;
            while (width / ratio * (height / ratio) > number)
            {
                ratio++;
            }
            return ratio;
        }

        private List<Point> Random(ISpatialObject baseArea, byte[,] matrix, int number, bool gaussian, bool unique)
        {
            List<Point> objectList = new List<Point>();

            RtRectangle bb = baseArea.BoundingBox;
            // remaining is the area's pixel count; found counts the pixels taken in the current
            // round, and a round ends when every area pixel has been taken once.
            int remaining = baseArea.PixelCount;
            RtPixelFloat c = baseArea.CenterPoint;

            int width = bb.Width;
            int widthHalf = width / 2;
            int height = bb.Height;
            int heightHalf = height / 2;
            // The fixed seed makes uniform sampling repeat exactly for the same area and count.
            Random random = new Random(0);
            int found = 0;
            // A pixel is taken only while it equals present, then set to selected, so within one
            // round each area pixel is picked at most once.
            byte present = 1;
            byte selected = 2;
            int tries = 0;
            bool maxReachedRandom = false;
            while (objectList.Count < number)
            {
                int x;
                int y;
                if (gaussian && !maxReachedRandom)
                {
                    // A standard normal divided by 4 and scaled by half the width gives a standard
                    // deviation of one eighth of the width around the area's center. For width 80
                    // that is 10 pixels. Draws outside the box are clamped to its edges.
                    float xOffset = (float)NextGaussian(random) / 4 * widthHalf;
                    x = (int)MathF.Max(0, MathF.Min(c.X - bb.X + xOffset, width - 1));
                    float yOffset = (float)NextGaussian(random) / 4 * heightHalf;
                    y = (int)MathF.Max(0, MathF.Min(c.Y - bb.Y + yOffset, height - 1));

                    // tries counts misses since the last hit. After more than 1000 misses in a
                    // row, sampling switches to uniform for the rest of this call.
                    if (++tries > MaxTriesGaussian)
                    {
                        maxReachedRandom = true;
                    }
                }
                else
                {
                    // Uniform draws over the whole box; they can land outside the area, and such
                    // draws are simply retried.
                    x = (int)(random.NextDouble() * width);
                    y = (int)(random.NextDouble() * height);
                }

                if (matrix[x, y] == present)
                {
                    objectList.Add(new Point(bb.X + x, bb.Y + y));
                    matrix[x, y] = selected;
                    found++;
                    tries = 0;
                }

                // When every area pixel has been taken this round, unique returns, possibly with
                // fewer points than requested. Otherwise the two marker values swap, so taken
                // pixels become present again. For example, 5 pixels and 12 points without unique
                // give rounds of 5, 5 and 2.
                if (found == remaining)
                {
                    if (unique)
                    {
                        return objectList;
                    }
                    else
                    {
                        (selected, present) = (present, selected);
                        found = 0;
                    }
                }
            }

            return objectList;
        }

        private double NextGaussian(Random rand)
        {
            // Returns the cached second value of the previous pair when there is one.
            if (haveNextNextGaussian)
            {
                haveNextNextGaussian = false;
                return nextNextGaussian;
            }
            else
            {
                // Marsaglia polar method: draws (v1, v2) uniformly in the unit disc, rejecting s =
                // 0 or s ≥ 1, and scales both by sqrt(-2 ln s / s) to get two independent standard
                // normal values.
                double v1, v2, s;
                do
                {
                    v1 = 2 * rand.NextDouble() - 1;
                    v2 = 2 * rand.NextDouble() - 1;
                    s = v1 * v1 + v2 * v2;
                } while (s >= 1 || s == 0);
                double multiplier = Math.Sqrt(-2 * Math.Log(s) / s);
                nextNextGaussian = v2 * multiplier;
                haveNextNextGaussian = true;
                return v1 * multiplier;
            }
        }

        private static List<Point> SpectralBinning(ISpatialObject baseArea, RtFrameStackList.RealtimeFrameList frameList, int number, int iterations)
        {
            List<Point> pointList = new List<Point>();

            // Each sample's Idx indexes the points list handed to the callback, which maps the
            // chosen PCA score rows back to image coordinates.
            BreezePca.WithPca(baseArea, frameList, (pca, points, _, _) =>
            {
                MarengoTodeschini2 sampleSelection = new MarengoTodeschini2(pca.Scores(3));
                List<MtSample> mtSamples = sampleSelection.SelectSamples(number, iterations).Samples;
                for (int i = 0; i < mtSamples.Count; i++)
                {
                    var p = points[mtSamples[i].Idx];
                    pointList.Add(new Point(p.X, p.Y));
                }
            });

            return pointList;
        }

        private static List<Point> SpectralRepresentative(ISpatialObject baseArea, RtFrameStackList.RealtimeFrameList frameList, int number, bool evenly = true)
        {
            List<BreezePca.PointValue> points = new List<BreezePca.PointValue>();
            BreezePca.WithPca(baseArea, frameList, (pca, points_, _, _) =>
            {
                // Each column of T pairs with point i. Its value is the sum of squares of up to
                // its first three entries; a column (1, 2, 2), for example, gives 9. GetSelection
                // then picks points by this value, with evenly set to true.
                Matrix<float> t = pca.T();
                int columnCount = t.ColumnCount;
                int componentCount = Math.Min(3, t.RowCount);
                for (int i = 0; i < columnCount; i++)
                {
                    float temp = 0;
                    for (int j = 0; j < componentCount; j++)
                    {
                        float val = t[j, i];
                        temp += val * val;
                    }
                    BreezePca.PointValue p = points_[i];
                    points.Add(new BreezePca.PointValue(p.X, p.Y, temp));
                }
            });
            return GetSelection(points, number, evenly);
        }

        private static List<Point> SpectralCentroid(ISpatialObject baseArea, RtFrameStackList.RealtimeFrameList frameList, int number, bool evenly = false)
        {
            List<BreezePca.PointValue> points = new List<BreezePca.PointValue>();
            // Band names become float wavelengths for the centroid. Each frame holds one line,
            // indexed by y, and pixels without variance are skipped, so they can never be chosen.
            var wavelength = frameList.BandNames.ToFloatArray();
            baseArea.ForEveryPixel((x, y) =>
            {
                RtFrame frame = frameList[y];
                if (frame.HasVariance(x))
                {
                    points.Add(new BreezePca.PointValue(x, y, frame.Centroid(x, wavelength)));
                }
            });
            return GetSelection(points, number, evenly);
        }

        private static List<Point> GetSelection(List<BreezePca.PointValue> points, int number, bool evenly = false)
        {
            List<Point> pointList = new List<Point>();
            // Only the first count entries of points, as they stand after MarkTrainTest has run on
            // the list, become the selection.
            int count = BreezePcaHelper.MarkTrainTest(points, number, evenly);
            for (int i = 0; i < count; i++)
            {
                var p = points[i];
                pointList.Add(new Point(p.X, p.Y));
            }
            return pointList;
        }

        private static List<Point> SpectralClustering(ISpatialObject baseArea, RtFrameStackList.RealtimeFrameList frameList, int number, int numberOfClasses)
        {
            List<Point> pointList = new List<Point>();
            // The band count comes from the first frame's rows, and each pixel's vector holds
            // every band at its x position in its line's frame.
            int bands = frameList[0].Rows.Value;
            List<ClusterXYArray> points = new List<ClusterXYArray>(baseArea.PixelCount);
            baseArea.ForEveryPixel((x, y) =>
            {
                RtFrame frame = frameList[y];
                float[] values = new float[bands];
                for (int band = 0; band < bands; band++)
                {
                    values[band] = frame[(WavelengthIndex)band, (PixelIndex)x];
                }
                points.Add(new ClusterXYArray(x, y, values));
            });

            // labels has one slot per area pixel, matching the order in which points were added,
            // and KMeans.Compute fills it in place.
            int[] labels = new int[baseArea.PixelCount];
            KMeans.Compute(numberOfClasses, in points, in labels, CancellationToken.None);

            // Only label values 1 through the cluster count are read; pixels with any other label
            // contribute no points.
            for (int label = 1; label <= numberOfClasses; label++)
            {
                List<int> indices = new List<int>();
                for (int i = 0; i < labels.Length; i++)
                {
                    if (labels[i] == label)
                    {
                        indices.Add(i);
                    }
                }

                int count = Math.Min(number, indices.Count);
                // Spreads the picks across the cluster's pixel order. For 10 pixels and 3 points,
                // step is 2.5 and positions 2.5, 5 and 7.5 give indices 2, 5 and 7. Because the
                // last position is count·step, which is less than the pixel count, the index stays
                // in range, and an empty cluster adds nothing.
                double step = indices.Count / (count + 1d);
                double position = step;
                for (int j = 0; j < count; j++)
                {
                    ClusterXYArray p = points[indices[(int)position]];
                    // The cluster label is carried into each point, and Perform copies it onto the
                    // object.
                    pointList.Add(new Point(p.X, p.Y) { Label = label });
                    position += step;
                }
            }

            return pointList;
        }

        private record struct Data(float Value, int Index);

        /// <summary>
        /// Parameter with all available representative selection methods.
        /// </summary>
        public class MethodParameter : OptionParameter
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="MethodParameter"/> class.
            /// Registers all supported representative methods with the random method selected by default.
            /// </summary>
            public MethodParameter() : base("method", "")
            {
                // The position of each option is the index that Perform's switch and Init's
                // spectral test use, so reordering or inserting options changes which method runs.
                Add(new Option("evenly", "Evenly spread"));
                Add(new Option("random", "Random"));
                Add(new Option("gaussian", "Random (Gaussian)"));
                Add(new Option("binning", "Spectral Binning"));
                Add(new Option("spacefilling", "Spectral Space Filling"));
                Add(new Option("representative", "Spectral Representative"));
                Add(new Option("kmeans", "Spectral Clustering"));
                Add(new Option("centroid", "Centroid"));
                // Index 1 makes random the default method.
                SetIndex(1);
            }
        }

        private static byte[,] Matrix(ISpatialObject baseArea)
        {
            RtRectangle rt = baseArea.BoundingBox;
            // The mask is sized to the bounding box and indexed [x, y] relative to its corner. It
            // is built fresh for each Perform, so marks left by point selection never carry over
            // to the next call.
            byte[,] matrix = new byte[rt.Width, rt.Height];
            baseArea.ForEveryPixel((x, y) => { matrix[x - rt.X, y - rt.Y] = 1; });
            return matrix;
        }

        /// <summary>
        /// Represents a point returned by the representative segmentation.
        /// </summary>
        /// <param name="X">The X coordinate.</param>
        /// <param name="Y">The Y coordinate.</param>
        public record struct Point(int X, int Y)
        {
            /// <summary>The classification label (used for cluster-based selections).</summary>
            public int Label = 0;
        }
    }
}
