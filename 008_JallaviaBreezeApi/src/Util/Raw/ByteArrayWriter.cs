/*
 * Writes the pixel payloads of frames back to back into one new file, with no header or
 * separators, so the file is just the concatenated bytes. Both overloads do the same work for two
 * input types and skip null entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Hardware.Device.Devices.Cameras;

namespace Jallavia.Breeze.Api.Util.Raw;

/// <summary>
/// Writes frame data to raw files.
/// </summary>
public static class ByteArrayWriter
{
    public static void WriteFrames(string filePath, IList<RawFrame> frames) {
        // Checked before File.Create, so an empty list leaves any existing file untouched.
        if(frames.Count == 0) throw new InvalidOperationException("Cannot write empty raw file");
        using var fileStream = File.Create(filePath);
        using var writer = new BinaryWriter(fileStream);
        foreach (var frame in frames)
        {
            var dataBuffer = frame?.PixelLine.PixelData;
            if (dataBuffer != null)
            {
                // Only the DataSize bytes starting at DataStart are written, not the whole backing
                // array.
                writer.Write(dataBuffer.Data, dataBuffer.DataStart, dataBuffer.DataSize);
            }
        }
    }

    public static void WriteFrames(string filePath, IList<DataBuffer> frames) {
        if(frames.Count == 0) throw new InvalidOperationException("Cannot write empty raw file");
        using var fileStream = File.Create(filePath);
        using var writer = new BinaryWriter(fileStream);
        foreach (var frame in frames)
        {
            var dataBuffer = frame;
            if (dataBuffer != null)
            {
                writer.Write(dataBuffer.Data, dataBuffer.DataStart, dataBuffer.DataSize);
            }
        }
    }
}
