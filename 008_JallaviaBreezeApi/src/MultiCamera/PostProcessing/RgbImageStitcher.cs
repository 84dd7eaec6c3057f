/*
 * Calibrates a single camera from photos of a ChArUco board and saves the result. Each readable
 * image is loaded in grayscale, the board's inner corners are detected, and every detected corner
 * id is turned into a point on the flat board, so the 3D and 2D point lists stay paired per image.
 * OpenCV's CalibrateCamera then solves for the camera matrix and five distortion coefficients,
 * which are written to an OpenCV FileStorage file.
 */
using OpenCvSharp;
using OpenCvSharp.Aruco;
using OpenCvSharp.XFeatures2D;

namespace Jallavia.Breeze.Api.MultiCamera.PostProcessing
{
    public class RgbImageStitcher
    {
        public void CalibrateAndSaveCharuco(
            string[] imagePaths,
            int squaresX,
            int squaresY,
            float squareLength,
            float markerLength,
            string outputFilePath)
        {
            // The printed board must use markers from this same 6x6 dictionary, or DetectBoard
            // finds no ids in the images.
            Dictionary dictionary = CvAruco.GetPredefinedDictionary(PredefinedDictionaryType.Dict6X6_250);

            using CharucoBoard charucoBoard = new CharucoBoard(squaresX, squaresY, squareLength, markerLength, dictionary);
            DetectorParameters detectorParams = new DetectorParameters();
            using CharucoDetector charucoDetector = new CharucoDetector(charucoBoard, null, null, detectorParams: detectorParams);

            List<Point3f[]> objPoints = new();
            List<Point2f[]> imgPoints = new();
            Size imageSize = new();

            Point2f[] currentCharuco = default;
            int[] charucoIds = default;
            Point2f[][] markerCorners = default;
            int[] markerIds = default;

            foreach (var path in imagePaths)
            {
                using Mat img = Cv2.ImRead(path, ImreadModes.Grayscale);
                // Unreadable or missing files give an empty Mat and are skipped instead of
                // stopping the run.
                if (img.Empty()) continue;

                // imageSize ends up as the size of the last image that loads, and that one size is
                // passed to CalibrateCamera for every view.
                imageSize = img.Size();
                charucoDetector.DetectBoard(img, out currentCharuco, out charucoIds, out markerCorners, out markerIds);

                // Views with fewer than four detected corners are dropped, so they add neither
                // object points nor image points.
                if (charucoIds.Length >= 4)
                {
                    Point3f[] currentObj = new Point3f[charucoIds.Length];
                    // Inner corners are numbered row by row, with squaresX - 1 corners per row.
                    // For example, squaresX = 5 gives 4 per row, so id 9 maps to row 2, col 1 and
                    // to the point (squareLength, 2 * squareLength, 0).
                    int cornersPerRow = squaresX - 1;
                    for (int i = 0; i < charucoIds.Length; i++)
                    {
                        int id = charucoIds[i];
                        int row = id / cornersPerRow;
                        int col = id % cornersPerRow;
                        currentObj[i] = new Point3f(col * squareLength, row * squareLength, 0.0f);
                    }

                    objPoints.Add(currentObj);
                    imgPoints.Add(currentCharuco);
                }
            }

            if (imgPoints.Count == 0)
            {
                throw new InvalidOperationException("No ChArUco corners found in any images.");
            }

            var cameraMatrixArray = new double[3, 3];
            var distCoeffsArray = new double[5];
            // The per-view rotation and translation vectors are discarded; only the camera matrix
            // and distortion coefficients filled into the two arrays are kept.
            Cv2.CalibrateCamera(objPoints, imgPoints, imageSize, cameraMatrixArray, distCoeffsArray, out _, out _, CalibrationFlags.None);
            
            using var cameraMatrixMat = Mat.FromArray(cameraMatrixArray);
            using var distCoeffsMat = Mat.FromArray(distCoeffsArray);
            using var fs = new FileStorage(outputFilePath, FileStorage.Modes.Write);
            // The two matrices are stored under the keys cameraMatrix and distCoeffs, and
            // FileStorage picks the file format from the output path's extension.
            fs.Write("cameraMatrix", cameraMatrixMat);
            fs.Write("distCoeffs", distCoeffsMat);
        }
    }
}
