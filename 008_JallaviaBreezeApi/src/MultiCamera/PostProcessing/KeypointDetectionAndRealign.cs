/*
 * Realigns the bands of one camera in a two-camera raw measurement onto the other camera's pixel
 * grid and writes the result back into the same raw file. TransformImages builds one 8-bit
 * grayscale image per camera from its RGB bands with CreateImg. It then estimates a mapping
 * between the two images, either a homography from feature matching
 * (GetHomographyTransformationMatrix, then FindHomographyWithRansac) or a pure translation between
 * the centroids of the largest contours (FindTransformationWithContours). That mapping is applied
 * band by band through a TransformationDelegate. Diagnostic PNGs are written to the measurement
 * folder along the way.
 */
using NLog;
using OpenCvSharp;
using OpenCvSharp.Flann;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using RawFile = Jallavia.Breeze.Api.Util.Raw.RawFile;
using ImageWriter = Jallavia.Breeze.Api.Util.Raw.ImageWriter;

namespace Jallavia.Breeze.Api.MultiCamera.PostProcessing
{
    public static class KeypointDetectionAndRealign
    {
        /// <summary>
        /// Choices for estimating the inter-camera mapping; Surf, Sift and Orb lead to a RANSAC
        /// homography, ContourAndCentroid to a translation only.
        /// </summary>
        public enum KeypointDetectionAlgorithm
        {
            Surf = 0,
            Sift = 1,
            Orb = 2,
            ContourAndCentroid = 3
        }

        /// <summary>
        /// Image preprocessing steps for the contour path, named in the ';'-separated options
        /// string and applied by CreateImg in the order given.
        /// </summary>
        private enum EdgeDetectionAlgorithm
        {
            GrabCut = 0, Dilate = 1, Scharr = 2, Sobel = 3, Contour = 4, Laplacian = 5, Canny = 6
        }

        /// <summary>
        /// Maps a destination pixel (column x, frame y) in the reference camera's grid to the
        /// fractional source position in the other camera's image.
        /// </summary>
        private delegate (double, double) TransformationDelegate(int x, int y);

        private static readonly Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        static KeypointDetectionAndRealign()
        {
            // Seeds OpenCV's global random generator with a fixed value so anything drawing from
            // it repeats between runs.
            Cv2.SetTheRNG(1);
        }

        /// <summary>
        /// Loads every frame into memory, resamples the non-reference camera's bands in place, and
        /// then overwrites the raw file with the original header bytes plus the changed frames.
        /// Throws CodedException when too few feature matches are found.
        /// </summary>
        public static void TransformImages(IBreezeProgress progress, Measurement measurement, bool dataInReflectance, KeypointDetectionAlgorithm keypointDetectionAlgorithm, string keypointDetectionOptions)
        {
            progress.InfoText = $"Applying {keypointDetectionAlgorithm} and Ransac {measurement.Name}";
            progress.SetIndeterminate(true);
            var rawFile = measurement.RawFile;
            var frames = rawFile.ReadFrames();
            var headerBytes = rawFile.ReadRawHeader();
            var header = rawFile.ReadHeader();
            var metaDataProperties = measurement.MetaDataProperties;
            var camera1Max = metaDataProperties.GetNumberFloat("Camera1MaxSignal", 0);
            var camera2Max = metaDataProperties.GetNumberFloat("Camera2MaxSignal", 0);
            var camera1Width = metaDataProperties.GetNumberInt("Camera1PixelsPerLine", 0);
            var camera2Width = metaDataProperties.GetNumberInt("Camera2PixelsPerLine", 0);
            var multiCameraMode = metaDataProperties.GetValue("MultiCameraMode", "NA")!;
            // Reference index 0 means camera 1 stays fixed and camera 2's bands are moved;
            // otherwise camera 1's bands are moved.
            var firstReference = GetReferenceCamera(camera1Width, camera2Width, multiCameraMode) == 0;
            // Camera 1's bands occupy indices 0 to camera1BandCount-1, and camera 2's bands follow
            // them.
            var camera1BandCount = metaDataProperties.GetNumberInt("Camera1Wavelength", 0);
            // Each list holds band indices separated by ';'. CreateImg reads the first three, and
            // camera 2's are relative to camera 2, so they are shifted by camera1BandCount below.
            var rgbBandsStr1 = metaDataProperties.GetValue("Camera1RgbBands", "NA")!.Split(";").Select(int.Parse).ToArray();
            var rgbBandsStr2 = metaDataProperties.GetValue("Camera2RgbBands", "NA")!.Split(";").Select(int.Parse).ToArray();
            var folder = measurement.Folder;

            TransformationDelegate transformDelegate;

            if (keypointDetectionAlgorithm == KeypointDetectionAlgorithm.ContourAndCentroid)
            {
                var edgeDetectionAlgorithms = GetEdgeDetectionAlgorithms(keypointDetectionOptions);
                Logger.Debug("Edge detection processes: " + edgeDetectionAlgorithms);
                // Reflectance data uses a fixed visualization maximum of 10 instead of the
                // camera's MaxSignal metadata.
                using var image1 = CreateImg(frames, rgbBandsStr1, dataInReflectance ? 10 : camera1Max, 0, edgeDetectionAlgorithms);
                using var image2 = CreateImg(frames, rgbBandsStr2, dataInReflectance ? 10 : camera2Max, camera1BandCount, edgeDetectionAlgorithms);
                // The reference image is always passed first, so the translation points from
                // reference coordinates to the other camera.
                double[] transformerMatrix = FindTransformationWithContours(firstReference ? image1 : image2, firstReference ? image2 : image1, folder);
                transformDelegate = (x, y) =>
                {
                    // Row-major 2x3 affine; with [1,0,4,0,1,-3], destination pixel (10,20) samples
                    // source (14,17).
                    return (
                        transformerMatrix[0] * x + transformerMatrix[1] * y + transformerMatrix[2],
                        transformerMatrix[3] * x + transformerMatrix[4] * y + transformerMatrix[5]
                    );
                };
            } 
            else
            {
                using var image1 = CreateImg(frames, rgbBandsStr1, dataInReflectance ? 10 : camera1Max);
                using var image2 = CreateImg(frames, rgbBandsStr2, dataInReflectance ? 10 : camera2Max, camera1BandCount);
                // Returns the 3x3 homography as nine row-major doubles mapping reference-image
                // points to the other image.
                var transformer = GetHomographyTransformationMatrix(measurement, keypointDetectionAlgorithm, keypointDetectionOptions, firstReference, image1, image2);
                transformDelegate = (x, y) =>
                {
                    // Projective mapping with division by the third row; an identity homography
                    // returns (x,y) unchanged.
                    return (
                        (transformer[0] * x + transformer[1] * y + transformer[2]) / (transformer[6] * x + transformer[7] * y + transformer[8]),
                        (transformer[3] * x + transformer[4] * y + transformer[5]) / (transformer[6] * x + transformer[7] * y + transformer[8])
                    );
                };
            }

            var lineWidth = header.LineWidth!.Value;
            var frameCount = header.FrameCount!.Value;
            // Example: BandCount 300 and camera1BandCount 200 with camera 1 as reference gives 100
            // bands, mapped to file bands 200 to 299 below.
            var bandsToTransform = firstReference ? (header.BandCount!.Value - camera1BandCount) : camera1BandCount;
            progress.SetMaximumAndReset(bandsToTransform);

            // Each call receives a half-open range [start,end) of band numbers. Different bands
            // touch disjoint data in frames, and every call allocates its own buffer.
            new RtThreader(
                delegate (bool _, int start, int end)
                {
                    // Indexed [column, frame] so that transformed coordinates (gx, gy) can index
                    // it directly.
                    var buffer = new float[lineWidth, frameCount];
                    for (var b = start; b < end; b++)
                    {
                        var bb = b + (firstReference ? camera1BandCount : 0);
                        for (var indexBufferFrame = 0; indexBufferFrame < frameCount; indexBufferFrame++)
                        {
                            var frame = frames[indexBufferFrame];
                            for (var indexBufferLine = 0; indexBufferLine < lineWidth; indexBufferLine++)
                            {
                                buffer[indexBufferLine, indexBufferFrame] = frames[indexBufferFrame][(WavelengthIndex)bb, (PixelIndex)indexBufferLine];
                                // The band is cleared while copied, so destination pixels whose
                                // source falls outside the image remain 0.
                                frame[(WavelengthIndex)bb, (PixelIndex)indexBufferLine] = 0;
                            }
                        }

                        for (var indexFrameFrame = 0; indexFrameFrame < frameCount; indexFrameFrame++)
                        {
                            var frame = frames[indexFrameFrame];

                            for (var indexFrameLine = 0; indexFrameLine < lineWidth; indexFrameLine++)
                            {
                                (double gx, double gy) = transformDelegate(indexFrameLine, indexFrameFrame);

                                // Sampling is nearest-lower: gx 12.7 reads column 12. The >= 0
                                // test keeps values such as -0.4 from being truncated to column 0.
                                if (gx >= 0 && gx < lineWidth && gy >= 0 && gy < frameCount)
                                {
                                    frame[(WavelengthIndex)bb, (PixelIndex)indexFrameLine] = buffer[(int)gx, (int)gy];
                                }
                            }
                        }

                        progress.IncStep();
                    }
                }).Execute(bandsToTransform);

            // Records e.g. "SiftAndRansac" or "ContourAndCentroid" in the metadata and saves it
            // before the raw file is rewritten.
            metaDataProperties.Add("RealignMethod", keypointDetectionAlgorithm + (keypointDetectionAlgorithm != KeypointDetectionAlgorithm.ContourAndCentroid ? "AndRansac" : ""));
            measurement.Save();

            // Writes to the same file the frames were read from, reusing the untouched original
            // header bytes.
            using var fileOut = new RawFileFrameWriter(rawFile.File, header);
            fileOut.WriteRawHeader(headerBytes);
            fileOut.WriteFrames(frames);
        }

        /// <summary>
        /// A null options string gives an empty array, so CreateImg applies no edge steps; unknown
        /// names fail inside EnumUtil.ToEnum.
        /// </summary>
        private static EdgeDetectionAlgorithm[] GetEdgeDetectionAlgorithms(string? args)
        {
            return args?.Split(';').Select(EnumUtil.ToEnum<EdgeDetectionAlgorithm>).ToArray() ?? [];
        }

        /// <summary>
        /// Detects keypoints on the reference image (keyPoints1) and the other image (keyPoints2),
        /// filters matches for the diagnostic keypoint_mapping.png and a count check, and then
        /// delegates the homography estimate to FindHomographyWithRansac.
        /// </summary>
        private static double[] GetHomographyTransformationMatrix(Measurement measurement, KeypointDetectionAlgorithm keypointDetectionAlgorithm, string? keypointDetectionOptions, bool firstReference, Mat image1, Mat image2)
        {
            using var detector = GetKeyPointAlgorithm(keypointDetectionAlgorithm, keypointDetectionOptions);
            using var descriptor1 = new Mat();
            using var descriptor2 = new Mat();
            detector.DetectAndCompute(firstReference ? image1 : image2, null, out var keyPoints1, descriptor1);
            detector.DetectAndCompute(firstReference ? image2 : image1, null, out var keyPoints2, descriptor2);

            // The KD-tree FLANN index works on float descriptors, so ORB's binary descriptors are
            // converted first.
            if (descriptor1.Type() != MatType.CV_32F) descriptor1.ConvertTo(descriptor1, MatType.CV_32F);
            if (descriptor2.Type() != MatType.CV_32F) descriptor2.ConvertTo(descriptor2, MatType.CV_32F);

            using var indexParams = new KDTreeIndexParams(2);
            using var searchParams = new SearchParams(32, 0f);
            using var matcher = new FlannBasedMatcher(indexParams, searchParams);
            // Two nearest neighbours per query are needed for the ratio test below.
            var matches = matcher.KnnMatch(descriptor1, descriptor2, 2, null, true);

            // filter by distance, pixel coordinates difference and the angle of the key point
            var good = matches
                .Where(match => match[0].Distance < 0.8f * match[1].Distance)
                .Where(match =>
                {
                    var kp1 = keyPoints1[match[0].QueryIdx];
                    var kp2 = keyPoints2[match[0].TrainIdx];
                    var pixelDistance = Math.Sqrt(Math.Pow(kp1.Pt.X - kp2.Pt.X, 2) + Math.Pow(kp1.Pt.Y - kp2.Pt.Y, 2));
                    // Keypoint angles are in degrees; the wrap keeps the smaller arc, e.g. 350 and
                    // 10 give 340, then 20.
                    var angularDistanceAbs = Math.Abs(kp1.Angle - kp2.Angle);

                    if (angularDistanceAbs > 180)
                    {
                        angularDistanceAbs = 360 - angularDistanceAbs;
                    }

                    // A match survives only if the points lie within 150 pixels and 25 degrees of
                    // each other, as the two cameras are expected to be nearly aligned.
                    return pixelDistance <= 150 && angularDistanceAbs <= 25;
                })
                .Select(match => match[0])
                .ToList();

            // One mask entry per match pair: only the best neighbour of a good match is drawn as a
            // match.
            var matchesMask = matches.Select(m => good.Contains(m[0]) ? new byte[] { 1, 0 } : new byte[2]).ToList();

            using var imgMatch = new Mat();
            Cv2.DrawMatchesKnn(firstReference ? image1 : image2, keyPoints1, firstReference ? image2 : image1, keyPoints2, matches, imgMatch,
                Scalar.Green, Scalar.Red, matchesMask, DrawMatchesFlags.Default);
            // The image is written before the count check, so it also exists when the method
            // throws.
            var drawPath = Path.Combine(measurement.Folder, "keypoint_mapping.png");
            Cv2.ImWrite(drawPath, imgMatch);

            // Four correspondences is the minimum for a homography.
            if (good.Count <= 3)
            {
                throw new CodedException(CodedMessage.TooFewFeatureMatches);
            }

            Logger.Debug("Number of good key points: " + good.Count);

            // This step matches the descriptors again with its own parameters; the list filtered
            // above only decides drawing and the early exit.
            using var result = FindHomographyWithRansac(descriptor1, descriptor2, keyPoints1, keyPoints2);

            // The 3x3 CV_64F result flattens row-major into the nine values that transformDelegate
            // indexes.
            result.GetArray<double>(out var transformerMatrix);

            return transformerMatrix;
        }

        /// <summary>
        /// Estimates a pure shift between the largest outer contour of each image, from imageLeft
        /// (reference) to imageRight, and saves an overlay of the shifted right image on the left
        /// one. FindContours treats any nonzero pixel as foreground, so the result depends on the
        /// edge steps applied beforehand.
        /// </summary>
        private static double[] FindTransformationWithContours(Mat imageLeft, Mat imageRight, string folder)
        {
            Cv2.FindContours(imageLeft, out var contoursLeft, out _, RetrievalModes.External, ContourApproximationModes.ApproxTC89KCOS);
            Cv2.FindContours(imageRight, out var contoursRight, out _, RetrievalModes.External, ContourApproximationModes.ApproxTC89KCOS);

            // Only the contour with the largest area counts; First throws
            // InvalidOperationException when an image yields no contour.
            var centroid1 = CalculateCentroid(contoursLeft.OrderByDescending(c => Cv2.ContourArea(c)).First());
            var centroid2 = CalculateCentroid(contoursRight.OrderByDescending(c => Cv2.ContourArea(c)).First());

            // Create a new image to draw the translation vector
            Mat combinedImage = imageLeft.Clone();

            // Calculate the translation vector
            Mat translationMatrix = new Mat(2, 3, MatType.CV_64F);
            // Builds [[1,0,dx],[0,1,dy]] for the preview warp only; the returned array is built
            // separately.
            translationMatrix.Set(0, 0, 1.0);
            translationMatrix.Set(1, 1, 1.0);
            translationMatrix.Set(0, 2, centroid2.X - centroid1.X);
            translationMatrix.Set(1, 2, centroid2.Y - centroid1.Y);

            Mat transformedImage = new Mat();
            // Produces a shifted copy of the right image at the left image's size for the 50/50
            // blend.
            Cv2.WarpAffine(imageRight, transformedImage, translationMatrix, imageLeft.Size());

            Cv2.AddWeighted(combinedImage, 0.5, transformedImage, 0.5, 0, combinedImage);
            // An arrow from the reference centroid to the other centroid, with dots at both ends,
            // shows the found shift.
            Cv2.ArrowedLine(combinedImage, new Point((int)centroid1.X, (int)centroid1.Y), new Point((int)centroid2.X, (int)centroid2.Y), new Scalar(0, 0, 255), 2, LineTypes.AntiAlias);
            Cv2.Circle(combinedImage, new Point((int)centroid1.X, (int)centroid1.Y), 3, new Scalar(255, 0, 0), -1);
            Cv2.Circle(combinedImage, new Point((int)centroid2.X, (int)centroid2.Y), 3, new Scalar(0, 255, 0), -1);

            Cv2.ImWrite(Path.Combine(folder, "combined_image_with_translation_vector.png"), combinedImage);

            // Same row-major layout the affine delegate expects: dx and dy are the centroid
            // differences.
            return [ 1, 0, centroid2.X - centroid1.X, 0, 1, centroid2.Y - centroid1.Y];
        }

        private static Point2d CalculateCentroid(IEnumerable<Point> contour)
        {
            // Centroid from image moments: x = m10/m00, y = m01/m00. A contour with zero area
            // gives a zero divisor.
            var moments = Cv2.Moments(contour);
            return new Point2d(moments.M10 / moments.M00, moments.M01 / moments.M00);
        }

        /// <summary>
        /// Estimates the homography from reference keypoints (source) to other keypoints
        /// (destination) with RANSAC, counting a point as an inlier within ransacReprojThreshold
        /// pixels, for at most 2000 iterations.
        /// </summary>
        private static Mat FindHomographyWithRansac(Mat descriptor1, Mat descriptor2, KeyPoint[] keypoints1, KeyPoint[] keypoints2, double ransacReprojThreshold = 5.0)
        {
            using var matcher = new FlannBasedMatcher(new KDTreeIndexParams(5), new SearchParams(32, 0f, true));
            var matches = matcher.KnnMatch(descriptor1, descriptor2, 2);

            // A stricter ratio test (0.7) than the one used for drawing; entries with fewer than
            // two neighbours are skipped.
            var goodMatches = matches.Where(match => match.Length == 2 && match[0].Distance < 0.7 * match[1].Distance).Select(match => match[0]).ToArray();

            if (goodMatches.Length < 4)
            {
                throw new CodedException(CodedMessage.TooFewFeatureMatches);
            }

            // QueryIdx indexes the reference keypoints and TrainIdx the other image's, matching
            // the order descriptor1 and descriptor2 were passed in.
            var srcPts = goodMatches.Select(m => keypoints1[m.QueryIdx].Pt).ToArray();
            var dstPts = goodMatches.Select(m => keypoints2[m.TrainIdx].Pt).ToArray();

            return Cv2.FindHomography(InputArray.Create(srcPts), InputArray.Create(dstPts), HomographyMethods.Ransac, ransacReprojThreshold,
                null, maxIters: 2_000);
        }

        /// <summary>
        /// Builds the detector from positional values in a ';'-separated options string. Null
        /// options, too few values or ContourAndCentroid all end in an exception.
        /// </summary>
        private static Feature2D GetKeyPointAlgorithm(KeypointDetectionAlgorithm keypointDetectionAlgorithm, string? keypointDetectionOptions)
        {
            Logger.Info($"Using key point detection algorithm '{keypointDetectionAlgorithm}' with {keypointDetectionOptions}");
            var args = keypointDetectionOptions!.Split(";");

            return keypointDetectionAlgorithm switch
            {
                KeypointDetectionAlgorithm.Surf => OpenCvSharp.XFeatures2D.SURF.Create(args[0].ToNumber(), args[1].ToNumberInt(), args[2].ToNumberInt(), false, true),
                // maximum of features, number of octave layers, contrast, edge, sigma
                KeypointDetectionAlgorithm.Sift => OpenCvSharp.Features2D.SIFT.Create(args[0].ToNumberInt(), args[1].ToNumberInt(), args[2].ToNumber(), args[3].ToNumber(), args[4].ToNumber()),
                KeypointDetectionAlgorithm.Orb => OpenCvSharp.ORB.Create(
                    args[0].ToNumberInt(), // nfeatures
                    args[1].ToNumberFloat(), // scaleFactor
                    args[2].ToNumberInt(), // nlevels
                    args[3].ToNumberInt(), // edgeThreshold
                    args[4].ToNumberInt(), // firstLevel
                    args[5].ToNumberInt(), // WTA_K
                    OpenCvSharp.ORBScoreType.Harris, // scoreType - Harris or FAST
                    args[6].ToNumberInt(), // patchSize
                    args[7].ToNumberInt() // fastThreshold
                ),
                _ => throw new ArgumentOutOfRangeException(nameof(keypointDetectionAlgorithm), keypointDetectionAlgorithm, null)
            };
        }
        
        /// <summary>
        /// Returns the index of the camera that stays fixed. Anything not starting with "Scale"
        /// keeps camera 1 (index 0). "ScaleDown" picks the narrower camera and any other "Scale..."
        /// value the wider one; ties pick camera 1. Example: ScaleDown with widths 1024 and 640
        /// returns 1.
        /// </summary>
        private static int GetReferenceCamera(int camera1Width, int camera2Width, string strategy)
        {
            if (strategy == null || !strategy.StartsWith("Scale"))
            {
                return 0;
            }
            if (strategy.Equals("ScaleDown"))
            {
                return camera1Width > camera2Width ? 1 : 0;
            }
            return camera1Width < camera2Width ? 1 : 0;
        }

        /// <summary>
        /// Renders one camera as an 8-bit single-channel image with one row per frame and one
        /// column per pixel in a line. It averages the three histogram-normalized RGB bands, then
        /// runs the optional edge steps in order, each returning a new Mat.
        /// </summary>
        private static Mat CreateImg(in IReadOnlyList<RawFrame> frames, IReadOnlyList<int> bands, float maxSignalCamera, int offset = 0, EdgeDetectionAlgorithm[]? edgeDetectionAlgorithm = null)
        {
            var n = frames.Count;
            var yOffset = frames[0].Columns!.Value;
            // Band indices are shifted by offset so that camera 2's relative RGB bands address its
            // position in the combined band list.
            var colorFormat = new ImageWriter.NormalizeHistogram(new RtWorkflow.ImageHistogram(0.01, 10000, true, true, null, true), new RgbBands(bands[0] + offset, bands[1] + offset, bands[2] + offset), new MaxValueForVisualization(maxSignalCamera, 0));

            var matrix = new List<Task<ushort[,]>>();
            var blank = new Mat(n, yOffset, MatType.CV_8UC1);

            foreach (var frame in frames)
            {
                // Each frame is converted asynchronously; Normalize then operates on the whole
                // list before results are awaited.
                matrix.Add(colorFormat.Add(frame, 0, frame.Columns.Value));
            }

            matrix = colorFormat.Normalize(matrix, frames[0].Columns!.Value);
            // Task.Result blocks until every frame's conversion has finished.
            var matrix2 = matrix.Select(t => t.Result).ToList();

            for (int indexFrame = 0; indexFrame < matrix2.Count; indexFrame++)
            {
                ushort[,] col = matrix2[indexFrame];
                for (int indexValue = 0; indexValue < col.GetLength(0); indexValue++)
                {
                    // Each pixel's three band values, indexed by column, are averaged into one
                    // grayscale intensity.
                    int intensity = (col[indexValue, 0] + col[indexValue, 1] + col[indexValue, 2]) / 3; // Assuming grayscale
                    blank.Set(indexFrame, indexValue, (byte)intensity);
                }
            }

            // A null list returns the plain grayscale image; an empty list reaches the same result
            // through the loop.
            if (edgeDetectionAlgorithm == null)
            {
                return blank;
            }

            foreach (var edgeDetectionAlgorithmStep in edgeDetectionAlgorithm)
            {
                blank = edgeDetectionAlgorithmStep switch
                {
                    EdgeDetectionAlgorithm.GrabCut => ApplyGrab(blank),
                    EdgeDetectionAlgorithm.Dilate => ApplyDilate(blank),
                    EdgeDetectionAlgorithm.Scharr => ApplyScharr(blank),
                    EdgeDetectionAlgorithm.Sobel => ApplySobel(blank),
                    EdgeDetectionAlgorithm.Contour => ApplyContoured(blank),
                    EdgeDetectionAlgorithm.Laplacian => ApplyLaplacian(blank),
                    EdgeDetectionAlgorithm.Canny => ApplyCanny(blank, edgeThreshold: (50, 150)),
                    _ => throw new ArgumentOutOfRangeException()
                };
            }

            return blank;
        }

        /// <summary>
        /// Edge magnitude approximated by averaging the absolute 3x3 Sobel gradients in x and y.
        /// </summary>
        private static Mat ApplySobel(Mat mat)
        {
            using var gradientX = new Mat();
            using var gradientY = new Mat();
            using var absGradientX = new Mat();
            using var absGradientY = new Mat();
            // A signed 16-bit depth keeps negative gradients, which an 8-bit output would clip to
            // 0 before ConvertScaleAbs.
            Cv2.Sobel(mat, gradientX, MatType.CV_16S, 1, 0, 3, 1, 0, BorderTypes.Default);
            Cv2.ConvertScaleAbs(gradientX, absGradientX);

            Cv2.Sobel(mat, gradientY, MatType.CV_16S, 0, 1, 3, 1, 0, BorderTypes.Default);
            Cv2.ConvertScaleAbs(gradientY, absGradientY);

            var edges = new Mat();
            Cv2.AddWeighted(absGradientX, 0.5, absGradientY, 0.5, 0, edges);
            return edges;
        }

        /// <summary>
        /// Same scheme as ApplySobel with the Scharr kernel, which responds more strongly to
        /// diagonal edges.
        /// </summary>
        private static Mat ApplyScharr(Mat mat)
        {
            using var gradientX = new Mat();
            using var gradientY = new Mat();
            using var absGradientX = new Mat();
            using var absGradientY = new Mat();
            Cv2.Scharr(mat, gradientX, MatType.CV_16S, 1, 0);
            Cv2.ConvertScaleAbs(gradientX, absGradientX);

            Cv2.Scharr(mat, gradientY, MatType.CV_16S, 0, 1);
            Cv2.ConvertScaleAbs(gradientY, absGradientY);

            var edges = new Mat();
            Cv2.AddWeighted(absGradientX, 0.5, absGradientY, 0.5, 0, edges);
            return edges;
        }

        /// <summary>
        /// Second-derivative edges, computed in signed 16-bit and converted to 8-bit absolute
        /// values.
        /// </summary>
        private static Mat ApplyLaplacian(Mat mat)
        {
            using var resultL16 = new Mat();
            Cv2.Laplacian(mat, resultL16, MatType.CV_16S);

            var result = new Mat();
            Cv2.ConvertScaleAbs(resultL16, result);

            return result;
        }

        /// <summary>
        /// Binary edge map: gradients above the second threshold start edges, and those above the
        /// first extend them.
        /// </summary>
        private static Mat ApplyCanny(Mat mat, (double, double) edgeThreshold)
        {
            var result = new Mat();
            Cv2.Canny(mat, result, edgeThreshold.Item1, edgeThreshold.Item2);
            return result;
        }

        /// <summary>
        /// Turns the image into an outline image: blur, Canny edges, then only outer contours drawn
        /// 2 pixels thick in white on black.
        /// </summary>
        private static Mat ApplyContoured(Mat mat)
        {
            using var blur = new Mat();
            // A 3x3 box blur suppresses single-pixel noise before Canny with thresholds 100 and
            // 200.
            Cv2.Blur(mat, blur, new Size(3, 3));

            using var cannyEdges = new Mat();
            Cv2.Canny(blur, cannyEdges, 100, 200);

            Cv2.FindContours(cannyEdges, out var contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxTC89KCOS);

            var cannyContours = (Mat)Mat.Zeros(cannyEdges.Size(), MatType.CV_8UC1);
            for (var i = 0; i < contours.Length; i++)
            {
                Cv2.DrawContours(cannyContours, contours, i, Scalar.White, 2);
            }
            return cannyContours;
        }

        /// <summary>
        /// Thresholds at 120 to 0/255, then grows white regions with the default 3x3 dilation
        /// kernel.
        /// </summary>
        private static Mat ApplyDilate(Mat mat)
        {
            using var binary = new Mat();
            Cv2.Threshold(mat, binary, 120, 255, ThresholdTypes.Binary);

            var dilated = new Mat();
            Cv2.Dilate(binary, dilated, new Mat());

            return dilated;
        }

        /// <summary>
        /// Segments the image with GrabCut initialised from a rectangle 10 pixels inside each
        /// border, so both dimensions must exceed 20 pixels.
        /// </summary>
        private static Mat ApplyGrab(Mat mat)
        {
            using var bMat = new Mat();

            // GrabCut needs a three-channel 8-bit input.
            Cv2.CvtColor(mat, bMat, ColorConversionCodes.GRAY2BGR);

            var rectangle = new Rect(10, 10, bMat.Width - 20, bMat.Height - 20);
            using var mask = new Mat();
            using var bgModel = new Mat();
            using var fgModel = new Mat();
            using var foreground = new Mat();
            // Five iterations of the algorithm; afterwards the mask holds a label for each pixel.
            Cv2.GrabCut(bMat, mask, rectangle, bgModel, fgModel, 5, GrabCutModes.InitWithRect);

            Mat grabCutResult = new Mat(bMat.Size(), MatType.CV_8UC3, new Scalar(255, 255, 255));
            // Mask value 3 is OpenCV's "probable foreground" label; only those pixels are copied
            // from the input.
            Cv2.Compare(mask, new Mat(mask.Size(), mask.Type(), new Scalar(3)), foreground, CmpTypes.EQ);
            mat.CopyTo(grabCutResult, foreground);
            return grabCutResult;
        }
    }
}
