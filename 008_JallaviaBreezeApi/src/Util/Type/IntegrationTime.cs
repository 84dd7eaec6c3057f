using System;
using Jallavia.Hardware.Device.Devices.Cameras;

namespace Jallavia.Breeze.Api.Util.Type
{
    /// <summary>
    /// Exposure time of a camera, in the camera's own unit (as written to the header description).
    /// </summary>
    public class IntegrationTime
    {
        public readonly float Value;

        public IntegrationTime(float value)
        {
            Value = value;
        }

        /// <summary>
        /// True when the other time differs from this one by at most the tolerance.
        /// </summary>
        public bool IsWithin(float other, float tolerance) => Math.Abs(Value - other) <= tolerance;

        public override bool Equals(Object? obj) => obj is IntegrationTime integrationTime && integrationTime.Value == Value;

        public override int GetHashCode() => Value.GetHashCode();

        public override String ToString() => RtDataFormat.ToString(Value);

        /// <summary>
        /// One integration time per camera, indexed by camera; an entry may be null where it is unknown.
        /// </summary>
        public class IntegrationTimes
        {
            private readonly IntegrationTime?[] _times;

            /// <summary>
            /// Without a camera the one entry is unknown (null).
            /// </summary>
            public IntegrationTimes(ICamera camera) : this(new[] { camera == null ? null : new IntegrationTime(camera.IntegrationTime) })
            {
            }

            public IntegrationTimes(float integrationTime) : this(new IntegrationTime(integrationTime))
            {
            }

            public IntegrationTimes(params IntegrationTime?[] integrationTimes)
            {
                _times = integrationTimes ?? [];
            }

            public int Length => _times.Length;

            public IntegrationTime? this[int index] => _times[index];
        }
    }
}
