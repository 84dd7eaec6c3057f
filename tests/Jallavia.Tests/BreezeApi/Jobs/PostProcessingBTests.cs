using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.MultiCamera.PostProcessing;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Hardware.Device.Devices.Cameras;
using OpenCvSharp;
using OpenCvSharp.Aruco;
using SkiaSharp;
using Xunit;

namespace Jallavia.Tests.BreezeApi.Jobs;

/// <summary>
/// The measurement post-processing entries a client calls on a finished measurement: compress
/// references, rotate, keypoint realignment of a second camera, and ChArUco calibration.
/// </summary>
[Collection("BreezeWorkflow")]
public class PostProcessingBTests
{
    private static RawFrame Frame(int bands, int width, int frameNumber, Func<int, int, int> value) =>
        WorkflowFrames.Frame(bands, width, frameNumber, (b, p) => (short)value(b, p));

    [Fact]
    public void CompressReferences_ReplacesEachReferenceByItsAverageFrameInFloat_AndWritesThumbnails()
    {
        var folder = Directory.CreateTempSubdirectory("pp-b").FullName;
        WorkflowFrames.WriteRaw(folder, "measurement", Enumerable.Range(0, 3).Select(i => Frame(4, 6, i, (b, p) => 50)).ToList());
        // Four frames rising by 3 (white) or 1 (dark) per frame: the averages end in .5.
        WorkflowFrames.WriteRaw(folder, "whiteref_measurement", Enumerable.Range(0, 4).Select(i => Frame(4, 6, i, (b, p) => 1000 + 3 * i + 6 * b + p)).ToList());
        WorkflowFrames.WriteRaw(folder, "darkref_measurement", Enumerable.Range(0, 4).Select(i => Frame(4, 6, i, (b, p) => 100 + i + 6 * b + p)).ToList());
        var measurement = new Measurement((RtWorkflow)null!, folder);
        measurement.MetaDataProperties.Add("MaxSignal", 4095);

        CompressData.CompressReferences(BreezeProgressImpl.CreateEmpty(), measurement, null!);

        foreach (var (name, average) in new[] { ("whiteref_measurement", 1004.5f), ("darkref_measurement", 101.5f) })
        {
            var file = new RawFile(Path.Combine(folder, name + ".raw"));
            Assert.Equal(DataSize.Float, file.ReadHeader().DataSize);
            var frame = Assert.Single(file.ReadFrames());
            Assert.Equal((4, 6), (frame.Rows.Value, frame.Columns.Value));
            Assert.Equal(average, frame[(WavelengthIndex)0, (PixelIndex)0]);
            Assert.Equal(average + 6 * 3 + 5, frame[(WavelengthIndex)3, (PixelIndex)5]);
            // The thumbnail shows the four frames the reference held before compression.
            using var png = SKBitmap.Decode(Path.Combine(folder, name + ".png"));
            Assert.Equal((6, 4), (png.Width, png.Height));
        }
        // The measurement let go of its references: they are read again, one frame each.
        Assert.Equal(1, measurement.WhiteReference.Count);
        Assert.Equal(1, measurement.DarkReference.Count);

        // A measurement taken with a dark reference only: the dark one is compressed, no white one appears.
        var darkOnly = Directory.CreateTempSubdirectory("pp-b").FullName;
        WorkflowFrames.WriteRaw(darkOnly, "measurement", Enumerable.Range(0, 3).Select(i => Frame(4, 6, i, (b, p) => 50)).ToList());
        WorkflowFrames.WriteRaw(darkOnly, "darkref_measurement", Enumerable.Range(0, 4).Select(i => Frame(4, 6, i, (b, p) => 100 + i)).ToList());
        var darkOnlyMeasurement = new Measurement((RtWorkflow)null!, darkOnly);
        CompressData.CompressReferences(BreezeProgressImpl.CreateEmpty(), darkOnlyMeasurement, null!);
        Assert.Equal(101.5f, Assert.Single(darkOnlyMeasurement.DarkReference.ReadFrames())[(WavelengthIndex)2, (PixelIndex)3]);
        Assert.Null(darkOnlyMeasurement.WhiteReference);
    }

    [Fact]
    public void TransformRotateRight_TurnsFramesIntoPixelsClockwise_AndMarksTheMeasurement()
    {
        var folder = Directory.CreateTempSubdirectory("pp-b").FullName;
        // 3 frames of 5 pixels: value = 100 * frame + 10 * pixel + band.
        WorkflowFrames.WriteRaw(folder, "measurement", Enumerable.Range(0, 3).Select(f => Frame(2, 5, f, (b, p) => 100 * f + 10 * p + b)).ToList());
        var measurement = new Measurement(WorkflowFrames.Workflow(folder), folder);
        measurement.Descriptors["4"] = 7f;

        TransformRotate.TransformImages(BreezeProgressImpl.CreateEmpty(), measurement, rotateRight: true);

        // Clockwise: old pixel x becomes frame x, and old frame y becomes pixel 2 - y.
        var frames = new RawFile(Path.Combine(folder, "measurement.raw")).ReadFrames();
        Assert.Equal(5, frames.Count);
        for (var x = 0; x < 5; x++)
            for (var y = 0; y < 3; y++)
                for (var b = 0; b < 2; b++)
                    Assert.Equal(100 * y + 10 * x + b, frames[x][(WavelengthIndex)b, (PixelIndex)(2 - y)]);
        var saved = new Measurement(folder, measurement.Workflow);
        Assert.Equal("Right", saved.MetaDataProperties.GetValue("Rotated", null));
        Assert.Equal(0, saved.Descriptors.Count);
    }

    /// <summary>
    /// Writes the merged frames of a ScaleUp two-camera measurement (camera 1's three bands, then
    /// camera 2's three, each band = the camera's scene + 100 * band) and realigns them.
    /// </summary>
    private static (List<RawFrame> Frames, string Method, string Folder) Realign(Func<int, int, int, int> scene, int width, int frameCount, int camera1Width,
        KeypointDetectionAndRealign.KeypointDetectionAlgorithm algorithm, string options)
    {
        var folder = Directory.CreateTempSubdirectory("pp-b").FullName;
        WorkflowFrames.WriteRaw(folder, "measurement", Enumerable.Range(0, frameCount).Select(f => Frame(6, width, f, (b, p) => scene(b / 3 + 1, p, f) + 100 * (b % 3))).ToList());
        var measurement = new Measurement(WorkflowFrames.Workflow(folder), folder);
        foreach (var (camera, cameraWidth) in new[] { ("Camera1", camera1Width), ("Camera2", width) })
        {
            measurement.MetaDataProperties.Add(camera + "MaxSignal", 4095);
            measurement.MetaDataProperties.Add(camera + "PixelsPerLine", cameraWidth);
            measurement.MetaDataProperties.Add(camera + "Wavelength", 3);
            measurement.MetaDataProperties.Add(camera + "RgbBands", "0;1;2");
        }
        measurement.MetaDataProperties.Add("MultiCameraMode", "ScaleUp");

        KeypointDetectionAndRealign.TransformImages(BreezeProgressImpl.CreateEmpty(), measurement, false, algorithm, options);

        var frames = new RawFile(Path.Combine(folder, "measurement.raw")).ReadFrames();
        Assert.Equal((frameCount, 6, width), (frames.Count, frames[0].Rows.Value, frames[0].Columns.Value));
        return (frames, new Measurement(folder, measurement.Workflow).MetaDataProperties.GetValue("RealignMethod", null), folder);
    }

    [Fact]
    public void KeypointRealign_MovesTheOtherCamerasBandsOntoTheReferenceCamera()
    {
        const int width = 200, frameCount = 160, dx = 6, dy = 4;
        // ORB, camera 1 (as wide as camera 2) the reference. A scene of flat shapes that camera 2
        // sees shifted by (dx, dy): camera2(x + dx, y + dy) = camera1(x, y).
        using var shapes = new Mat(frameCount + 20, width + 20, MatType.CV_16UC1, new Scalar(1000));
        var random = new Random(3);
        for (var i = 0; i < 60; i++)
        {
            var (x, y, v) = (random.Next(width + 20), random.Next(frameCount + 20), new Scalar(random.Next(100, 4000)));
            if (i % 2 == 0) Cv2.Rectangle(shapes, new Rect(x, y, random.Next(6, 30), random.Next(6, 30)), v, -1);
            else Cv2.Circle(shapes, new Point(x, y), random.Next(4, 15), v, -1);
        }
        int Shapes(int camera, int x, int y) => camera == 1 ? shapes.At<ushort>(y + 10, x + 10) : shapes.At<ushort>(y + 10 - dy, x + 10 - dx);

        var (frames, method, folder) = Realign(Shapes, width, frameCount, width, KeypointDetectionAndRealign.KeypointDetectionAlgorithm.Orb, "1000;1.2;8;15;0;2;15;10");

        Assert.Equal("OrbAndRansac", method);
        Assert.True(File.Exists(Path.Combine(folder, "keypoint_mapping.png")));
        var exact = 0;
        for (var y = 0; y < frameCount - dy - 1; y++)
            for (var x = 0; x < width - dx - 1; x++)
            {
                Assert.Equal(Shapes(1, x, y) + 200, frames[y][(WavelengthIndex)2, (PixelIndex)x]);
                // The found shift is sub-pixel and sources are truncated, so a pixel may come from one step beside.
                var moved = (int)frames[y][(WavelengthIndex)5, (PixelIndex)x] - 200;
                Assert.Contains(moved, new[] { (0, 0), (-1, 0), (0, -1), (-1, -1), (1, 0), (0, 1), (1, 1) }.Select(o => Shapes(1, x + o.Item1, y + o.Item2)));
                exact += moved == Shapes(1, x, y) ? 1 : 0;
            }
        Assert.True(exact > 0.9 * (frameCount - dy - 1) * (width - dx - 1), $"{exact} pixels in place");
        // Destination pixels whose source lies past the last pixel or frame are zero.
        Assert.All(frames, f => Assert.Equal(0, f[(WavelengthIndex)4, (PixelIndex)(width - 2)]));
        Assert.All(Enumerable.Range(0, width), x => Assert.Equal(0, frames[frameCount - 2][(WavelengthIndex)3, (PixelIndex)x]));

        // Contour and centroid, camera 2 (wider before the ScaleUp merge) the reference: one bright
        // rectangle, seen by camera 2 shifted by (dx, dy). Camera 1's bands now show it where camera 2 does.
        int Square(int camera, int x, int y) => x - (camera == 1 ? 0 : dx) is >= 60 and < 100 && y - (camera == 1 ? 0 : dy) is >= 50 and < 80 ? 3000 : 200;
        (frames, method, _) = Realign(Square, width, frameCount, 100, KeypointDetectionAndRealign.KeypointDetectionAlgorithm.ContourAndCentroid, "Dilate");

        Assert.Equal("ContourAndCentroid", method);
        for (var y = 0; y < frameCount; y++)
            for (var x = 0; x < width; x++)
            {
                Assert.Equal(x >= dx && y >= dy ? Square(2, x, y) + 100 : 0, frames[y][(WavelengthIndex)1, (PixelIndex)x]);
                Assert.Equal(Square(2, x, y) + 100, frames[y][(WavelengthIndex)4, (PixelIndex)x]);
            }
    }

    [Fact]
    public void CharucoCalibration_FindsTheIntrinsicsOfTheCameraThatTookTheViews()
    {
        // A 5 x 7 board drawn at 100 px per square (0.04 m) and seen by a camera with f = 800 px and
        // its centre at (400, 300), from eight poses 0.5 m away.
        const float squareLength = 0.04f;
        using var board = new CharucoBoard(5, 7, squareLength, 0.02f, CvAruco.GetPredefinedDictionary(PredefinedDictionaryType.Dict6X6_250));
        using var boardImage = new Mat();
        board.GenerateImage(new Size(600, 800), boardImage, 50, 1);
        var k = new double[,] { { 800, 0, 400 }, { 0, 800, 300 }, { 0, 0, 1 } };
        var boardToMetres = new double[,] { { squareLength / 100, 0, -0.12 }, { 0, squareLength / 100, -0.16 }, { 0, 0, 1 } };
        var folder = Directory.CreateTempSubdirectory("pp-b").FullName;
        var views = new[] { (0, 0), (30, 0), (-30, 0), (0, 30), (0, -30), (25, 25), (-25, 25), (25, -25) }.Select((angles, i) =>
        {
            using var rotation = new Mat();
            Cv2.Rodrigues(InputArray.Create(new[] { angles.Item1 * Math.PI / 180, angles.Item2 * Math.PI / 180, 0 }), rotation);
            var pose = new double[,] { { rotation.At<double>(0, 0), rotation.At<double>(0, 1), 0 }, { rotation.At<double>(1, 0), rotation.At<double>(1, 1), 0 }, { rotation.At<double>(2, 0), rotation.At<double>(2, 1), 0.5 } };
            using var homography = new Mat();
            Cv2.Gemm(Mat.FromArray(k), Mat.FromArray(pose), 1, new Mat(), 0, homography);
            Cv2.Gemm(homography, Mat.FromArray(boardToMetres), 1, new Mat(), 0, homography);
            using var view = new Mat();
            Cv2.WarpPerspective(boardImage, view, homography, new Size(800, 600), InterpolationFlags.Linear, BorderTypes.Constant, Scalar.White);
            var path = Path.Combine(folder, $"view{i}.png");
            Cv2.ImWrite(path, view);
            return path;
        }).ToArray();
        var output = Path.Combine(folder, "calibration.yml");

        new RgbImageStitcher().CalibrateAndSaveCharuco(views, 5, 7, squareLength, 0.02f, output);

        using var storage = new FileStorage(output, FileStorage.Modes.Read);
        using var cameraMatrix = storage["cameraMatrix"]!.ReadMat();
        using var distCoeffs = storage["distCoeffs"]!.ReadMat();
        Assert.Equal((3, 3), (cameraMatrix.Rows, cameraMatrix.Cols));
        Assert.Equal(5, distCoeffs.Total());
        Assert.InRange(cameraMatrix.At<double>(0, 0), 790, 810);
        Assert.InRange(cameraMatrix.At<double>(1, 1), 790, 810);
        Assert.InRange(cameraMatrix.At<double>(0, 2), 395, 405);
        Assert.InRange(cameraMatrix.At<double>(1, 2), 295, 305);
        Assert.InRange(distCoeffs.At<double>(0), -0.05, 0.05);
    }
}
