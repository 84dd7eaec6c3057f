using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Jallavia.Hardware.Device.Devices.Cameras;

/// <summary>
/// Polls selected camera properties on a timer and forwards changes through a bounded channel to
/// the runtime. Start can be called again, and each call replaces the channel and the pollers.
/// </summary>
public sealed class CameraLiveMonitor : IDisposable
{
    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Interval counts ticks between runs. It is 1 after a success and grows by one after each
    /// failure.
    /// </summary>
    private record Poller(int Interval, Func<bool> PollerFunction)
    {
        public int Interval { get; set; } = Interval;
    }
    private ICamera _camera;
    private IRuntime _runtime;
    private Channel<PropertyEventPayload> _channel;
    private CancellationTokenSource? _cts;
    private readonly List<Poller> _pollers;

    public CameraLiveMonitor(ICamera camera, IRuntime runtime)
    {
        _camera = camera;
        _runtime = runtime;
        _pollers = new();
    }

    public void Start(TimeSpan pollInterval)
    {
        var eventsToMonitorAndPublish = _camera.RuntimeEventsToMonitorAndPublish;
        if (eventsToMonitorAndPublish == null || eventsToMonitorAndPublish.Count == 0)
            return;

        // Cancels the previous monitor and processor loops before the channel and poller list are
        // replaced.
        if (_cts != null && !_cts.IsCancellationRequested)
            _cts.Cancel();

        // Holds at most 100 pending events. When the runtime falls behind, the oldest events are
        // dropped, so writers never block and TryWrite never fails for being full.
        _channel = Channel.CreateBounded<PropertyEventPayload>(new BoundedChannelOptions(100)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
        });

        // Pollers are created after the new channel exists, because their setup writes the initial
        // value into it.
        _pollers.Clear();

        if (eventsToMonitorAndPublish.Contains(CameraRuntimeEvent.CameraTemperature))
            RegisterPoller(CreateTemperatureMonitor());

        if (eventsToMonitorAndPublish.Contains(CameraRuntimeEvent.TelopsCameraCalibrationStatus))
            RegisterPoller(CreateCalibrationMonitor());

        // The new token is created after the pollers are registered, so the loops only start once
        // the list is complete.
        _cts = new CancellationTokenSource();
        var token = _cts.Token;


        // Start background tasks
        Task.Run(() => MonitorPropertiesAsync(pollInterval, token), token);
        Task.Run(() => ProcessEventsAsync(token), token);
    }

    /// <summary>
    /// Registers a poller that repeatedly checks a property value. 
    /// Failed polls (returning false) increase the poll interval, and the poller is removed once the interval reaches 10.
    /// </summary>
    /// <param name="poller">Function that polls a property. Returns true for success (reset counter) or false for failure (increment counter).</param>
    private void RegisterPoller(Func<bool>? poller)
    {
        // A null here means setup already failed and was logged, so that property is never polled.
        if (poller == null) return; // Skip registration if poller creation failed
        _pollers.Add(new(1, poller));
    }

    /// <summary>
    /// Creates a poller function for camera temperature monitoring with setup phase.
    /// During setup, retrieves and publishes the initial temperature.
    /// If temperature retrieval fails, returns null and monitoring is disabled for this property.
    /// After setup, checks temperature every poll, published when deviation > 0.1°C threshold.
    /// </summary>
    /// <returns>A poller function that reads Temperature. Returns null if setup fails to prevent monitoring attempts after hardware errors.</returns>
    private Func<bool>? CreateTemperatureMonitor()
    {
        // Captured by the closure and updated only when a change gets published. Small drifts
        // therefore accumulate until they pass the threshold.
        float lastTemperature;
        try
        {
            lastTemperature = _camera.Temperature;
            _channel.Writer.TryWrite(new PropertyEventPayload(CameraRuntimeEvent.CameraTemperature, FormatToMessage(lastTemperature)));
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Error getting camera temperature during setup. Temperature polling disabled.");
            return null;
        }

        return () =>
        {
            float currentTemperature;
            try
            {
                currentTemperature = _camera.Temperature;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error getting camera temperature.");
                return false;
            }

            // Only publish if temperature changed by more than 0.1°C (reduces noise from sensor jitter)
            if (Math.Abs(currentTemperature - lastTemperature) > 0.1f)
            {
                lastTemperature = currentTemperature;
                _channel.Writer.TryWrite(new PropertyEventPayload(CameraRuntimeEvent.CameraTemperature, FormatToMessage(currentTemperature)));
            }
            return true;
        };
    }

    /// <summary>
    /// Creates a poller function for calibration status monitoring with setup phase.
    /// Initializes by publishing the current status immediately.
    /// After setup, polls for calibration status changes (published to runtime event stream when status changes).
    /// </summary>
    /// <returns>A poller function that reads TelopsCameraCalibrationStatus and publishes only when status changes.</returns>
    private Func<bool> CreateCalibrationMonitor()
    {
        // Unlike temperature, a failure here is not caught, so an exception propagates out of
        // Start.
        var lastCalibrationStatus = _camera.TelopsCameraCalibrationStatus;
        _channel.Writer.TryWrite(new PropertyEventPayload(CameraRuntimeEvent.TelopsCameraCalibrationStatus, FormatToMessage(lastCalibrationStatus)));
        return () =>
        {
            // A read failure is logged and counts as a failed poll.
            string calibrationStatus;
            try
            {
                calibrationStatus = _camera.TelopsCameraCalibrationStatus;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error getting camera calibration status.");
                return false;
            }
            if (calibrationStatus != lastCalibrationStatus)
            {
                lastCalibrationStatus = calibrationStatus;
                _channel.Writer.TryWrite(new PropertyEventPayload(CameraRuntimeEvent.TelopsCameraCalibrationStatus, FormatToMessage(calibrationStatus)));
            }
            return true;
        };
    }

    /// <summary>
    /// Throws if Start has never created the channel. After Dispose, the write is ignored because
    /// the channel is completed.
    /// </summary>
    public void PublishEvent(CameraRuntimeEvent eventType, string value)
    {
        _channel.Writer.TryWrite(new PropertyEventPayload(eventType, value));
    }

    private async Task MonitorPropertiesAsync(TimeSpan interval, CancellationToken token)
    {
        using var timer = new PeriodicTimer(interval);
        try
        {
            long tick = 0;
            while (await timer.WaitForNextTickAsync(token))
            {
                // run via pollers to prevent redundant checks
                for (int i = _pollers.Count - 1; i >= 0; i--)
                {
                    var poller = _pollers[i];
                    // Tick 0 runs every poller. A poller at Interval 3 then runs only on ticks
                    // divisible by 3, so the backoff is approximate.
                    if (tick % poller.Interval == 0)
                    {
                        if (!poller.PollerFunction())
                            poller.Interval += 1;
                        else poller.Interval = 1;
                        // Nine consecutive failures take Interval from 1 to 10, and the poller is
                        // removed for the rest of this Start.
                        if (poller.Interval >= 10)
                        {
                            Logger.Trace("Removing poller");
                            _pollers.RemoveAt(i);
                        }
                    }
                }
                tick++;
            }
        }
        catch (OperationCanceledException)
        {
            Logger.Debug($"CameraId {_camera.CameraId} live monitor disposed");
        }
    }

    /// <summary>
    /// Converts a float value to a message string prefixed with the camera id
    /// </summary>
    /// <param name="message">The value to format, typically a temperature reading</param>
    /// <returns>A string containing the camera id and the invariant-culture value separated by a semicolon.
    /// For example: "Camera1;23.5"</returns>
    private string FormatToMessage(float message)
    {
        return FormatToMessage(message.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Converts a string value to a message string prefixed with the camera id
    /// </summary>
    /// <param name="message">The message to format, typically an event result</param>
    /// <returns>A string containing the camera id and the value separated by a semicolon.
    /// For example: "Camera1;Calibrated"</returns>
    private string FormatToMessage(string message)
    {
        return $"{_camera.CameraId};{message}";
    }

    private async Task ProcessEventsAsync(CancellationToken token)
    {
        await foreach (var eventItem in _channel.Reader.ReadAllAsync(token))
        {
            // The event name is the enum member name, and the value is "cameraId;value".
            _runtime.SendEvent(eventItem.Value, eventItem.EventType.ToString(), 6003, false);
        }
    }

    public void Dispose()
    {
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
        // Completing the writer makes later TryWrite calls return false instead of queuing.
        _channel?.Writer.TryComplete();
        Logger.Debug($"CameraId {_camera.CameraId} live monitor disposed");
    }
}
