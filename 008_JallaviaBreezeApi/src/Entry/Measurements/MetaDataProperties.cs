using System.Globalization;
using System.Text;
using System.Xml;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Api.Util.XmlProperties;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Devices.Motors;
using Jallavia.Hardware.Device.Util;
using SkiaSharp;

namespace Jallavia.Breeze.Api.Entry.Measurements;

/// <summary>
/// Key/value facts about a measurement (camera, capture, motors, workflow), stored in the
/// measurement file's "metadata" element as "property" elements with a "name" attribute.
/// </summary>
public class MetaDataProperties : MetaDictionary
{
    /// <summary>
    /// The facts of a finished capture. Camera keys are named as in a multi-camera's per-camera
    /// keys without the "CameraN" prefix (MaxSignal, Wavelength, PixelsPerLine, ...).
    /// </summary>
    public void Add(Measurement measurement, ICamera camera, InitializedMotors motors, float fieldOfView,
        int numberOfFrames, FrameCount numberOfDroppedFrames, string version, SKRect? boundingBox, RtWorkflow workflow)
    {
        Add("MeasurementName", measurement.Name);
        Add("RuntimeVersion", version ?? BreezeRuntimeUtil.GetVersionStr());
        Add("Date", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        Add("Frames", numberOfFrames);
        Add("FramesDropped", numberOfDroppedFrames?.Value ?? 0);
        Add("FieldOfView", fieldOfView);
        if (camera != null)
        {
            Add("CameraName", camera.GetName);
            Add("Type", camera.GetCameraType);
            Add("CameraId", camera.CameraId);
            Add("MaxSignal", camera.MaxSignal);
            Add("FrameRate", camera.FrameRate);
            Add("IntegrationTime", camera.IntegrationTime);
            Add("Wavelength", camera.ImageHeight);
            Add("PixelsPerLine", camera.ImageWidth);
            Add("RgbBands", camera.RgbBands);
            Add("FramesIgnored", camera.IgnoredFramesCount);
            Add("BaseLineOffset", camera.BaseLineOffset);
            // Millimetres per pixel across the line.
            if (camera.ImageWidth > 0) Add("Resolution", fieldOfView / camera.ImageWidth);
            camera.AddSpecificProperties(this);
        }

        if (boundingBox is { } box)
        {
            Add("BoundingBox", $"{box.Left};{box.Top};{box.Width};{box.Height}");
        }

        if (workflow != null)
        {
            Add("WorkflowName", workflow.Name);
            Add("WorkflowId", workflow.Uid);
        }

        if (motors != null)
        {
            foreach (var motor in motors.Values)
            {
                motor.AddSpecificProperties(this);
            }
        }
    }

    public bool IsMultiCamera() => GetValue("MultiCameraMode", "None") != "None";

    /// <summary>
    /// The camera's integration time; null when it was not recorded.
    /// </summary>
    public IntegrationTime IntegrationTime()
    {
        var value = GetNumberNullIfMissing("IntegrationTime");
        return value == null || double.IsNaN(value.Value) ? null : new Util.Type.IntegrationTime((float)value.Value);
    }

    public void Parse(XmlNode metadataNode)
    {
        foreach (XmlNode node in metadataNode.ChildNodes)
        {
            var name = XmlParserHelper.GetAttribute(node, "name");
            if (name != null)
            {
                Add(name, node.InnerText);
            }
        }
    }

    public void WriteMetadataToXml(XmlElement root)
    {
        var metadata = root.AddElement("metadata");
        foreach (var (name, value) in _dictionary)
        {
            var property = metadata.AddElement("property", value);
            property.SetAttribute("name", name);
        }
    }

    /// <summary>
    /// The entries as lines of the ENVI header description, "  name = value".
    /// </summary>
    public string ToDescription()
    {
        var sb = new StringBuilder();
        foreach (var (name, value) in _dictionary)
        {
            sb.Append("  ").Append(name).Append(" = ").Append(StringHelper.FormatDescriptionText(value)).Append('\n');
        }

        return sb.ToString();
    }
}
