// Stand-in for the Basler pylon .NET SDK (Basler.Pylon): parameter names, the PLCamera name list and
// the parameter interfaces. The values live in ParameterCollection, per open camera handle.
namespace Basler.Pylon;

public class FloatName(string name)
{
    public string Name { get; } = name;
    public override string ToString() => Name;
}

public class IntegerName(string name)
{
    public string Name { get; } = name;
    public override string ToString() => Name;
}

public class EnumName(string name)
{
    public string Name { get; } = name;
    public override string ToString() => Name;
}

public class BooleanName(string name)
{
    public string Name { get; } = name;
    public override string ToString() => Name;
}

/// <summary>Names of the camera parameters.</summary>
public static class PLCamera
{
    public static readonly FloatName ExposureTime = new("ExposureTime");
    public static readonly FloatName ResultingFrameRate = new("ResultingFrameRate");
    public static readonly FloatName AcquisitionFrameRate = new("AcquisitionFrameRate");
    public static readonly FloatName DeviceTemperature = new("DeviceTemperature");
    public static readonly IntegerName Width = new("Width");
    public static readonly IntegerName Height = new("Height");
    public static readonly IntegerName OffsetX = new("OffsetX");
    public static readonly IntegerName OffsetY = new("OffsetY");
    public static readonly IntegerName BinningHorizontal = new("BinningHorizontal");
    public static readonly IntegerName BinningVertical = new("BinningVertical");
    public static readonly IntegerName UserDefinedValue = new("UserDefinedValue");
    public static readonly BooleanName AcquisitionFrameRateEnable = new("AcquisitionFrameRateEnable");
    public static readonly PixelFormatName PixelFormat = new();
    public static readonly UserDefinedValueSelectorName UserDefinedValueSelector = new();

    public sealed class PixelFormatName() : EnumName("PixelFormat")
    {
        public readonly string Mono8 = "Mono8";
        public readonly string Mono12 = "Mono12";
    }

    public sealed class UserDefinedValueSelectorName() : EnumName("UserDefinedValueSelector")
    {
        public readonly string Value1 = "Value1";
        public readonly string Value2 = "Value2";
        public readonly string Value3 = "Value3";
        public readonly string Value4 = "Value4";
        public readonly string Value5 = "Value5";
    }
}

public enum FloatValueCorrection
{
    ClipToRange
}

public enum IntegerValueCorrection
{
    Nearest
}

public interface IParameterCollection
{
    IFloatParameter this[FloatName name] { get; }
    IIntegerParameter this[IntegerName name] { get; }
    IEnumParameter this[EnumName name] { get; }
    IBooleanParameter this[BooleanName name] { get; }
}

public interface IFloatParameter
{
    double GetValue();
    void SetValue(double value, FloatValueCorrection correction);
}

public interface IIntegerParameter
{
    long GetValue();

    /// <summary>Throws when the value is outside the parameter's range.</summary>
    void SetValue(long value);

    void SetValue(long value, IntegerValueCorrection correction);
}

public interface IEnumParameter
{
    string GetValue();

    /// <summary>Throws when the value is not one of the parameter's entries.</summary>
    void SetValue(string value);

    /// <summary>Returns false, and changes nothing, when the value is not one of the entries.</summary>
    bool TrySetValue(string value);
}

public interface IBooleanParameter
{
    bool TrySetValue(bool value);
}
