/*
 * Converts images into raw 24-bit pixel buffers in blue-green-red order. The resizing paths scale
 * the image so its longer side equals sideLength while keeping its aspect ratio, place it at the
 * top-left of a sideLength-square canvas, and return the original width and height so that results
 * can be mapped back. The same input is accepted as encoded bytes, a file path or an SKBitmap.
 * Separate helpers read an image at its original size and write a buffer back out as a JPEG file.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using SkiaSharp;

namespace Jallavia.Breeze.Api.RealTime.Segmentation.ONNX
{
    internal static class ImageUtility
    {
        /// <summary>
        /// Rounds to nearest by adding 0.5 before truncating; for example, 1920x1080 with
        /// sideLength 640 gives factor 1/3, so the result is width 640 and height 360.
        /// </summary>
        public static void GetResizedDimensions(int width, int height, int sideLength, out int newWidth, out int newHeight)
        {
            var factor = sideLength * 1.0 / Math.Max(width, height);

            newHeight = (int)(height * factor + 0.5);
            newWidth = (int)(width * factor + 0.5);
        }

        /// <summary>
        /// Decodes the bytes and returns the pixels at their original size, height*width*3 bytes
        /// long.
        /// </summary>
        public static byte[] GetOriginalPixels(byte[] imgBytes)
        {

            using var ms = new MemoryStream(imgBytes);
            using var image = new Bitmap(ms);

            var imageData = image.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
            // The buffer holds rows packed at width*3 bytes. Each row is copied from Scan0 at its
            // stride offset, so any row padding is skipped.
            var rgbValues = new byte[imageData.Height * imageData.Width * 3];


            for (var y = 0; y < imageData.Height; y++)
                Marshal.Copy(IntPtr.Add(imageData.Scan0, y * imageData.Stride), rgbValues, y * imageData.Width * 3, imageData.Width * 3);

            image.UnlockBits(imageData);
            return rgbValues;
        }

        /// <summary>
        /// Scales in two steps: first to the aspect-preserving size on a 32bpp bitmap, then an
        /// unscaled draw at the origin of the square 24bpp canvas.
        /// </summary>
        public static byte[] GetPixelsResized(byte[] imgBytes, int sideLength, out int oldWith, out int oldHeight)
        {

            using var ms = new MemoryStream(imgBytes);
            using var image = new Bitmap(ms);

            oldHeight = image.Height;
            oldWith = image.Width;
            GetResizedDimensions(image.Width, image.Height, sideLength, out var newWidth, out var newHeight);

            using var resizedImage = new Bitmap(newWidth, newHeight, PixelFormat.Format32bppArgb);
            using var graphics1 = Graphics.FromImage(resizedImage);

            graphics1.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics1.SmoothingMode = SmoothingMode.HighQuality;
            graphics1.PixelOffsetMode = PixelOffsetMode.HighQuality;
            graphics1.CompositingQuality = CompositingQuality.HighQuality;
            graphics1.DrawImage(image, 0, 0, newWidth, newHeight);

            // The canvas is always sideLength by sideLength; the scaled image fills only newWidth
            // x newHeight of it.
            using var toProcess = new Bitmap(sideLength, sideLength, PixelFormat.Format24bppRgb);
            using var graphics = Graphics.FromImage(toProcess);

            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.SmoothingMode = SmoothingMode.HighQuality;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            graphics.CompositingQuality = CompositingQuality.HighQuality;
            graphics.DrawImage(resizedImage, 0, 0);

            var imageData = new Rectangle(0, 0, toProcess.Width, toProcess.Height);
            var bitmapData = toProcess.LockBits(imageData, ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
            // The buffer keeps GDI+ row padding, since each stride is rounded up to a multiple of
            // 4 bytes: sideLength 640 gives 1920 bytes per row with no padding, while 641 gives a
            // stride of 1924 for 1923 bytes of pixels.
            var numBytes = Math.Abs(bitmapData.Stride) * bitmapData.Height;
            var rgbValues = new byte[numBytes];

            Marshal.Copy(bitmapData.Scan0, rgbValues, 0, numBytes);

            toProcess.UnlockBits(bitmapData);
            return rgbValues;
        }

        /// <summary>
        /// SkiaSharp form of the byte[] overload, for the SKBitmap images the segmentation hands over (System.Drawing
        /// does not run on Linux): the same sideLength x sideLength canvas, the scaled image at the top-left, three
        /// bytes per pixel in the 24bpp order blue, green, red, rows width*3 bytes apart.
        /// </summary>
        public static byte[] GetPixelsResized(SKBitmap image, int sideLength, out int oldWith, out int oldHeight)
        {
            oldHeight = image.Height;
            oldWith = image.Width;
            GetResizedDimensions(image.Width, image.Height, sideLength, out var newWidth, out var newHeight);

            // Mitchell cubic resampling; the scaled copy is disposed once its pixels are read.
            using var resizedImage = image.Resize(new SKImageInfo(newWidth, newHeight), new SKSamplingOptions(SKCubicResampler.Mitchell));
            var rgbValues = new byte[sideLength * sideLength * 3];
            // The Min bounds keep writes inside the canvas, and canvas bytes past the scaled width
            // or height stay zero, which is black. Alpha is dropped.
            for (var y = 0; y < Math.Min(newHeight, sideLength); y++)
            {
                for (var x = 0; x < Math.Min(newWidth, sideLength); x++)
                {
                    var pixel = resizedImage.GetPixel(x, y);
                    var index = (y * sideLength + x) * 3;
                    rgbValues[index] = pixel.Blue;
                    rgbValues[index + 1] = pixel.Green;
                    rgbValues[index + 2] = pixel.Red;
                }
            }
            return rgbValues;
        }

        /// <summary>
        /// Same as the byte[] overload, with the image loaded from a file path.
        /// </summary>
        public static byte[] GetPixelsResized(string path, int sideLength, out int oldWith, out int oldHeight)
        {
            using var image = new Bitmap(path);

            oldHeight = image.Height;
            oldWith = image.Width;
            GetResizedDimensions(image.Width, image.Height, sideLength, out var newWidth, out var newHeight);

            using var resizedImage = new Bitmap(newWidth, newHeight, PixelFormat.Format32bppArgb);
            using var graphics1 = Graphics.FromImage(resizedImage);

            graphics1.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics1.SmoothingMode = SmoothingMode.HighQuality;
            graphics1.PixelOffsetMode = PixelOffsetMode.HighQuality;
            graphics1.CompositingQuality = CompositingQuality.HighQuality;
            graphics1.DrawImage(image, 0, 0, newWidth, newHeight);

            using var toProcess = new Bitmap(sideLength, sideLength, PixelFormat.Format24bppRgb);
            using var graphics = Graphics.FromImage(toProcess);

            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.SmoothingMode = SmoothingMode.HighQuality;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            graphics.CompositingQuality = CompositingQuality.HighQuality;
            graphics.DrawImage(resizedImage, 0, 0);

            var imageData = new Rectangle(0, 0, toProcess.Width, toProcess.Height);
            var bitmapData = toProcess.LockBits(imageData, ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
            var numBytes = Math.Abs(bitmapData.Stride) * bitmapData.Height;
            var rgbValues = new byte[numBytes];

            Marshal.Copy(bitmapData.Scan0, rgbValues, 0, numBytes);

            toProcess.UnlockBits(bitmapData);
            return rgbValues;
        }

        /// <summary>
        /// Writes the buffer as a JPEG, overwriting any existing file at path.
        /// </summary>
        public static void SaveImage(byte[] rgbValues, int width, int height, string path)
        {
            using var fs = new FileStream(path, FileMode.Create);

            using var image = new Bitmap(width, height, PixelFormat.Format24bppRgb);

            var imageData = image.LockBits(new Rectangle(0, 0, image.Width, image.Height),
                ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb); 

            // The bytes are copied straight from Scan0 with no per-row handling, so the buffer
            // must already use the bitmap's stride layout (as the padded output of the
            // System.Drawing overloads does) and be no longer than stride*height.
            Marshal.Copy(rgbValues, 0, imageData.Scan0, rgbValues.Length);

            image.UnlockBits(imageData);

            image.Save(fs, ImageFormat.Jpeg);
        }
    }
}
