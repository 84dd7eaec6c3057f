using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using InnoSpec.RedEye;
using Jallavia.Breeze.Api.Util;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Diagnostic;
using NLog;

namespace Jallavia.Hardware.InnoSpec;

/// <summary>
/// Drives the RedEye (legacy) device for InnoSpecCamera. The sensor gives frames of FrameHeight
/// spatial rows with FrameWidth spectral channels each; the wrapper hands them on band after band
/// (FrameWidth bands of FrameHeight pixels, 16-bit little-endian) with the missing pixels filled
/// in. Exposure time is in milliseconds.
/// </summary>
public class Wrapper : IDisposable
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    private readonly InnoSpecCamera _camera;
    private RedEyeDevice _device;
    private (int Column, int Row)[] _missingPixels = [];
    private ushort[] _sensorFrame;
    private DataBuffer _dataBuffer;

    public Wrapper(InnoSpecCamera camera)
    {
        _camera = camera;
    }

    private RedEyeDevice Device => _device ?? throw new InvalidOperationException("RedEye not initialized");

    public int FrameWidth => _device == null ? 0 : RedEyeDevice.SensorColumns;
    public int FrameHeight => _device == null ? 0 : RedEyeDevice.SensorRows;
    public float[] WavelengthCoefficients => Device.Calibration;
    public bool IsShutterOpen => Device.ShutterOpen;

    /// <summary>
    /// Opens the device and reads the missing pixels file: one sensor pixel per non-empty line,
    /// "column row" (spectral channel, spatial row), separated by blanks, ';' or ','.
    /// </summary>
    public void Init(string missingPixelsFile)
    {
        _device?.Dispose();
        _device = RedEyeDevice.Open();
        _missingPixels = string.IsNullOrEmpty(missingPixelsFile) ? [] : ReadMissingPixels(missingPixelsFile);
        Logger.Info($"{_camera.GetName}: {FrameWidth} x {FrameHeight}, {_missingPixels.Length} missing pixels");
    }

    private static (int, int)[] ReadMissingPixels(string path)
    {
        return File.ReadAllLines(path)
            .Select(l => l.Split([' ', '\t', ';', ','], StringSplitOptions.RemoveEmptyEntries))
            .Where(p => p.Length >= 2)
            .Select(p => (DataFormat.ToNumberInt(p[0]), DataFormat.ToNumberInt(p[1])))
            .Where(p => p.Item1 is >= 0 and < RedEyeDevice.SensorColumns && p.Item2 is >= 0 and < RedEyeDevice.SensorRows)
            .ToArray();
    }

    public float GetFrameRate() => Device.FrameRate;
    public void SetFrameRate(float frameRate) => Device.FrameRate = frameRate;
    public double GetExposureTime() => Device.ExposureTimeMs;
    public void SetExposureTime(double exposureTime) => Device.ExposureTimeMs = exposureTime;
    public float GetCameraFrameRate() => Device.MaxFrameRate;
    public float GetSensorTemperature() => Device.SensorTemperature;
    public void OpenShutter() => Device.ShutterOpen = true;
    public void CloseShutter() => Device.ShutterOpen = false;

    public void PreCaptureFrames()
    {
        _sensorFrame = new ushort[FrameWidth * FrameHeight];
        _dataBuffer = new DataBuffer(_sensorFrame.Length * sizeof(ushort));
        Device.StartAcquisition();
    }

    /// <summary>
    /// Grabs one frame and hands it to the callback; a capture that has no callback drops it.
    /// </summary>
    public void CaptureFrame(OnFrameCallback callback)
    {
        long frameNumber = Device.Grab(_sensorFrame);
        FillMissingPixels(_sensorFrame);

        int bands = FrameWidth, pixels = FrameHeight;
        var data = _dataBuffer.Data;
        for (int b = 0; b < bands; b++)
        {
            for (int p = 0; p < pixels; p++)
            {
                ushort v = _sensorFrame[p * bands + b];
                int i = 2 * (b * pixels + p);
                data[i] = (byte)v;
                data[i + 1] = (byte)(v >> 8);
            }
        }
        _dataBuffer.Length = _dataBuffer.DataSize;
        callback?.OnFrame(_dataBuffer, PrecisionTime.UtcTicks, frameNumber, _dataBuffer.DataSize, GetSensorTemperature());
    }

    /// <summary>
    /// A missing pixel takes the mean of its spatial neighbours in the same channel that are not
    /// missing themselves.
    /// </summary>
    private void FillMissingPixels(ushort[] frame)
    {
        if (_missingPixels.Length == 0) return;
        var missing = new HashSet<(int, int)>(_missingPixels);
        int columns = FrameWidth;
        foreach (var (column, row) in _missingPixels)
        {
            var neighbours = new[] { row - 1, row + 1 }
                .Where(r => r >= 0 && r < FrameHeight && !missing.Contains((column, r)))
                .Select(r => (int)frame[r * columns + column])
                .ToList();
            if (neighbours.Count > 0)
                frame[row * columns + column] = (ushort)Math.Round(neighbours.Average());
        }
    }

    public void PostCaptureFrames() => Device.StopAcquisition();

    public void Dispose()
    {
        _device?.Dispose();
        _device = null;
    }
}
