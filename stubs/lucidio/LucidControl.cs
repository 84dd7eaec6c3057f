// Stand-in for the LucidControl I/O module SDK (namespace lucidio, not served on NuGet). The modules are
// simulated in memory: no serial port is opened; outputs keep the last value set on each channel.
using System;

namespace lucidio;

public enum IoReturn
{
    SUCCESS,
    ERR_NOT_OPEN,
    ERR_CHANNEL,
    ERR_VALUE_TYPE,
    ERR_VALUE_RANGE
}

/// <summary>Module type: kind, output count and range ("_min_max", "MA" for milliampere outputs).</summary>
public enum DeviceType
{
    AO4_0_10
}

/// <summary>A value sent to an output channel.</summary>
public interface IValue
{
    float Value { get; }
}

/// <summary>Voltage in volts.</summary>
public class ValueVOS4 : IValue
{
    public ValueVOS4(float volts) => Value = volts;
    public float Value { get; }
}

/// <summary>Current in milliampere.</summary>
public class ValueCUS4 : IValue
{
    public ValueCUS4(float milliAmpere) => Value = milliAmpere;
    public float Value { get; }
}

/// <summary>A module on a (virtual) COM port.</summary>
public abstract class LucidControl
{
    private bool _opened;

    protected LucidControl(string portName) => PortName = portName;

    public string PortName { get; }

    public bool Open()
    {
        if (string.IsNullOrEmpty(PortName)) return false;
        _opened = true;
        return true;
    }

    public bool Close()
    {
        var was = _opened;
        _opened = false;
        return was;
    }

    public bool IsOpened() => _opened;
}

/// <summary>Analog output module.</summary>
public abstract class LucidControlAO : LucidControl
{
    private readonly float[] _outputs;
    private bool _identified;

    protected LucidControlAO(string portName, int channels) : base(portName) => _outputs = new float[channels];

    protected abstract DeviceType Type { get; }
    protected abstract int TypeGeneral { get; }
    protected abstract float Min { get; }
    protected abstract float Max { get; }
    /// <summary>True where the outputs drive current (<see cref="ValueCUS4"/>), else voltage (<see cref="ValueVOS4"/>).</summary>
    protected abstract bool IsCurrent { get; }

    /// <summary>Asks the module for its identification data, which the Get* calls then return.</summary>
    public IoReturn Identify()
    {
        if (!IsOpened()) return IoReturn.ERR_NOT_OPEN;
        _identified = true;
        return IoReturn.SUCCESS;
    }

    public DeviceType GetDeviceType() => Identified(Type);
    public int GetDeviceTypeGeneral() => Identified(TypeGeneral);
    public string GetDeviceClassName() => Identified(GetType().Name);
    public int GetRevisionFw() => Identified(1);
    public int GetRevisionHw() => Identified(1);
    /// <summary>Serial number, stable per port.</summary>
    public uint GetDeviceSnr()
    {
        var h = 17u;
        foreach (var c in PortName) h = h * 31 + c;
        return Identified(h % 100000000u);
    }

    public IoReturn SetIo(byte channel, IValue value)
    {
        if (!IsOpened()) return IoReturn.ERR_NOT_OPEN;
        if (channel >= _outputs.Length) return IoReturn.ERR_CHANNEL;
        if ((value is ValueCUS4) != IsCurrent) return IoReturn.ERR_VALUE_TYPE;
        if (value.Value < Min || value.Value > Max) return IoReturn.ERR_VALUE_RANGE;
        _outputs[channel] = value.Value;
        return IoReturn.SUCCESS;
    }

    private T Identified<T>(T value) =>
        _identified ? value : throw new InvalidOperationException("Identify the module first.");
}

/// <summary>Four analog voltage outputs, 0 to 10 V.</summary>
public class LucidControlAO4 : LucidControlAO
{
    public LucidControlAO4(string portName) : base(portName, 4) { }
    protected override DeviceType Type => DeviceType.AO4_0_10;
    protected override int TypeGeneral => 0x1000;
    protected override float Min => 0;
    protected override float Max => 10;
    protected override bool IsCurrent => false;
}

/// <summary>Four digital outputs.</summary>
public class LucidControlDO4 : LucidControl
{
    public LucidControlDO4(string portName) : base(portName) { }
}
