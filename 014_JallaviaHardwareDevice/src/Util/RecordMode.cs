/*
 * Names three recording modes with fixed values; IRuntime exposes the active one.
 */
namespace Jallavia.Hardware.Device.Util;

public enum RecordMode
{
    Continuous = 0,
    FixedLength = 1,
    Timelapse = 2
}
