/*
 * Builds a raw-data cube of RawFrame objects, with the element size taken from DataSize. Each
 * frame is created in the constructor through RawHelper.CreateFrame, with 0 as its last argument.
 * Save writes the frames, band names, RGB bands, description and reference target through
 * RawFileWriter. CreateFrameStackList wraps each line's frame for the real-time stack types.
 * FromImages builds a cube from image files, storing each image's red, green and blue channels as
 * three consecutive bands.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Jallavia.Breeze.Api.Entry;
using Jallavia.Breeze.Api.Factory;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util.Raw.ImageWriter;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;
using SkiaSharp;

namespace Jallavia.Breeze.Api.Util.Raw.FrameCubes;

public class RawFrameCube : FrameCube<RawFrame>
{
    public RawFrameCube(RawHeader header) : this(header.BandCount,header.LineWidth,header.FrameCount,header.DataSize,header.BandNames)
    {
    }
    public RawFrameCube(BandCount bands, LineWidth width, FrameCount lines, DataSize dataSize, BandNames? bandNames = null) : base(bands, width, lines, dataSize, bandNames)
    {
        CreateFrames();
    }

    protected override RawFrame CreateFrame(BandCount bands, LineWidth width, BandNames bandNames)
    {
        return RawHelper.CreateFrame(DataSize, bands, width, bandNames, 0);
    }

    /// <summary>
    /// Splits a full path into folder and base name. For example, "data/cube.raw" becomes folder
    /// "data" and name "cube", so any extension given here is dropped.
    /// </summary>
    public void Save(string file)
    {
        Save(Path.GetDirectoryName(file)!, Path.GetFileNameWithoutExtension(file));
    }

    public override void Save(string folder, string name)
    {
        RawFileWriter.WriteFramesAndHeader(folder, name, FrameList, BandNames, RgbBands, Description, boundingBox: null, ReferenceTarget);
    }

    /// <summary>
    /// Produces one stack per line, in FrameList order, with each raw frame wrapped as the
    /// RawValuesFrame of an RtFrame constructed with 1.
    /// </summary>
    public RtFrameStackList CreateFrameStackList()
    {
        RtFrameStackList stackList = new RtFrameStackList();
        foreach (var frame in FrameList)
        {
            RtFrameStack stack = new RtFrameStack()
            {
                RawValuesFrame = new RtFrame(frame, 1)
            };
            stackList.Add(stack);
        }
        return stackList;
    }

    /// <summary>
    /// The cube has 3 bands per file, and its width and line count are the largest image width and
    /// height. For example, images of 100x50 and 80x60 give 6 bands, width 100 and 60 lines. Pixels
    /// of a smaller image that fall outside it keep the frame's initial value.
    /// </summary>
    public static RawFrameCube FromImages(params string[] files)
    {
        List<SKBitmap> images = new List<SKBitmap>();
        int wavelengths = 0;
        int width = 0;
        int height = 0;
        foreach (var file in files)
        {
            var image = SKBitmap.Decode(file);
            images.Add(image);
            wavelengths += 3;
            width = Math.Max(width, image.Width);
            height = Math.Max(height, image.Height);
        }
        var rawImage = new RawFrameCube(new BandCount(wavelengths), new LineWidth(width), new FrameCount(height), DataSize.UINT);
        int band = 0;
        for (int i = 0; i < images.Count; i++)
        {
            var image = images[i];
            for (int x = 0; x < image.Width; x++)
            {
                for (int y = 0; y < image.Height; y++)
                {
                    var pixel = image.GetPixel(x, y);
                    // Image row y becomes the line and image column x becomes the column. Channel
                    // values 0..255 are stored unchanged in the UINT cube.
                    rawImage.SetValue(y, band, x, pixel.Red);
                    rawImage.SetValue(y, band + 1, x, pixel.Green);
                    rawImage.SetValue(y, band + 2, x, pixel.Blue);
                }
            }
            band += 3;
        }
        return rawImage;
    }
}
