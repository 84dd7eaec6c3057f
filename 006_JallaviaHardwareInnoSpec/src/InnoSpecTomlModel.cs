/*
 * Describes the model file as plain settable classes for the device, image, wavelength calibration
 * and smile correction sections. DataMember attributes give the key names where they differ from
 * the property names.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Tomlyn.Model;

namespace Jallavia.Hardware.InnoSpec;

#nullable disable
public class InnoSpecTomlModel
{
    public Device Device { get; set; }
    public Image Image { get; set; }
    [DataMember(Name = "Wavelength_Calibration")]
    public WavelengthCalibration WavelengthCalibration { get; set; }
    [DataMember(Name = "Smile_Correction")]
    public SmileCorrection SmileCorrection { get; set; }
}

public class Device
{
    [DataMember(Name = "Device_name")]
    public string Name { get; set; }
    
    [DataMember(Name = "HSI_Serialno")]
    public string SpectrographSerial { get;set; }
    
    [DataMember(Name = "Camera_Serialno")]
    public string CameraSerial { get; set; }
}

public class Image
{
    public int Width { get; set; }
    public int Height { get; set; }
    public string Spectral { get; set; }
}


public class WavelengthCalibration
{
    [DataMember(Name = "WL_coefficients")]
    public List<double> Coefficients { get; set; }

    /// <summary>
    /// A to D index the list directly, so the list must hold at least four values.
    /// </summary>
    public double A => Coefficients[0];
    public double B => Coefficients[1];
    public double C => Coefficients[2];
    public double D => Coefficients[3];
}

public class SmileCorrection
{
   
    [DataMember(Name = "coefficients")]
    public List<double> Coefficients { get; set; }
    
}
