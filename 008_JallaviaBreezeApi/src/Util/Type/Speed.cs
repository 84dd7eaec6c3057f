/*
 * Holds a speed, found either as distance per line times line rate or as a length over capture
 * time, and formats it in millimetres per second.
 */
using System;
using Jallavia.Hardware.Device.Devices.Cameras;

namespace Jallavia.Breeze.Api.Util.Type
{
    public class Speed
    {
        public readonly float Value;

        public Speed(float value)
        {
            Value = value;
        }

        /// <summary>
        /// For a resolution of 0.5 at 100 frames per second averaged over 2 frames: 0.5 times 100
        /// divided by 2 gives 25.
        /// </summary>
        public Speed(Resolution resolution, FrameRate frameRate, int framesToAverage = 1) : this(resolution.Value *
            frameRate.Value / framesToAverage)
        {
        }

        /// <summary>
        /// Divides length by the capture time, frames over frame rate: 500 over 1000 frames at 200
        /// per second, which is 5 seconds, gives 100.
        /// </summary>
        public Speed(ICamera camera, FrameCount frames, int length) : this(length / (frames.Value / camera.FrameRate))
        {
        }

        public Speed(ICamera camera) : this(new Resolution(new FieldOfView(camera.FieldOfView), new LineWidth(camera.ImageWidth)), new FrameRate(camera.FrameRate))
        {
        }

        public Speed(ICamera camera, int framesToAverage) : this(
            new Resolution(new FieldOfView(camera.FieldOfView), new LineWidth(camera.ImageWidth)),
            new FrameRate(camera.FrameRate), framesToAverage)
        {
        }

        public override bool Equals(Object? obj)
        {
            return obj is Speed speed && speed.Value == Value;
        }

        public override int GetHashCode() => Value.GetHashCode();

        public override String ToString() => RtDataFormat.ToString(Value, 4) + " mm/s";

        /// <summary>
        /// Returns a new Speed; this instance is not changed.
        /// </summary>
        public Speed LimitByMaxSpeed(float maxSpeed)
        {
            return new Speed(Math.Min(Value, maxSpeed));
        }
    }
}
