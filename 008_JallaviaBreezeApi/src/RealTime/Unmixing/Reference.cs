using MathNet.Numerics.LinearAlgebra;
using Jallavia.Breeze.Api.Util;

namespace Jallavia.Breeze.Api.RealTime.Unmixing;

#region Reference

/// <summary>
/// Implmentation of a class to represent a reference spectra that the unmixing recipe uses.
/// </summary>
public class Reference
{
    /// <summary>
    /// The wavelengths of the reference spectrum.
    /// </summary>
    public float[] Wavelength;

    /// <summary>
    /// The values of the reference spectrum.
    /// </summary>
    public Vector<float> Data;

    /// <summary>
    /// Initializes a new instance of the <see cref="Reference"/> class.
    /// </summary>
    /// <param name="file"> The name of a file containing reference data.</param>
    public Reference(string file)
    {
        // File format: first line holds wavelengths, second values, both ';'-separated; the first
        // field of each line is a label and is skipped.
        Name = Path.GetFileNameWithoutExtension(file);
        var all = File.ReadAllLines(file);
        var split = all[0].Split(";");
        var splitData = all[1].Split(";");
        // The value line must have at least as many fields as the wavelength line, or indexing
        // throws.
        var length = split.Length - 1;
        Wavelength = new float[length];
        Data = MathNet.Numerics.LinearAlgebra.CreateVector.Dense<float>(length, 1);
        // reads the wavelengths and values from the file into the arrays that the object uses.
        for (var i = 1; i < split.Length; i++)
        {
            var s = split[i].Trim();
            var d = splitData[i].Trim();
            var sD = Breeze.Api.Util.RtDataFormat.ToNumber(s);
            var dD = Breeze.Api.Util.RtDataFormat.ToNumber(d);
            Wavelength[i - 1] = (float)sD;
            Data[i - 1] = (float)dD;
        }
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="Reference"/> class.
    /// </summary>
    /// <param name="wavelength"> The wavelengths to use.</param>
    /// <param name="data"> The data to use.</param>
    public Reference(float[] wavelength, Vector<float> data)
    {
        Wavelength = wavelength;
        Data = data;
    }

    /// <summary>
    /// Gets the name of this reference.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="Reference"/> class.
    /// This constructor uses an endmember description.
    /// </summary>
    /// <param name="endMember"> A module setup that parses a RtSettings file.</param>
    public Reference(RtModelParameters.RtModuleSetup endMember)
    {
        Name = endMember.GetString("name");
            Wavelength = endMember.GetVectorFloat("wavelength");
            Data = MathNet.Numerics.LinearAlgebra.CreateVector.Dense<float>(endMember.GetVectorFloat("vector"));
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="Reference"/> class.
    /// This constructor is used to read from a .toml file.
    /// </summary>
    /// <param name="endMember">The end-member setup already read in the RT recipe.</param>
    /// <param name="notFeature"> The feature in the refEndmammber described in the .toml.</param>
    public Reference(RtModelParameters.RtModuleSetup endMember, string notFeature)
    {
        Name = notFeature;
        Wavelength = endMember.GetVectorFloat(notFeature + "wavelength");
        Data = MathNet.Numerics.LinearAlgebra.CreateVector.Dense<float>(endMember.GetVectorFloat(notFeature + "vector"));
    }

    /// <summary>
    /// Method to determin wheter or not to interpolate the reference spectra
    /// of the sample spectra need to be.
    /// </summary>
    /// <param name="sampleWl"> The sample's wavelengths to check.</param>
    /// <returns> Whether or not to interpolate.</returns>
    public bool Inside(float[] sampleWl) => Wavelength[^1] >= sampleWl[0] && Wavelength[0] <= sampleWl[^1];

    /// <summary>
    /// Interpolates the the data using the provided wavelengths.
    /// </summary>
    /// <param name="sampleWl"> The wavelengths to interpolate to.</param>
    /// <param name="resampler"> The interpolater to use.</param>
    public void Interpolate(float[] sampleWl, IResampler resampler)
    {
        // The result is sampled at sampleWl and shares that array rather than copying it.
        Data = MathNet.Numerics.LinearAlgebra.CreateVector.Dense<float>(resampler.TryResample(Data.ToArray(), Wavelength, sampleWl));
        Wavelength = sampleWl;
    }

    /// <summary>
    /// Interpolates the reference data over the range of the sample wavelengths.
    /// </summary>
    /// <param name="sampleWl"> The sample wavelengths to in.</param>
    /// <param name="resampler"> The method of interpolation.</param>
    public void InterpolateInside(float[] sampleWl, IResampler resampler)
    {
        var (wavelength, data) = DataInside(sampleWl);
        Data = MathNet.Numerics.LinearAlgebra.CreateVector.Dense<float>(resampler.TryResample(data.ToArray(), wavelength, sampleWl));
        Wavelength = sampleWl;
    }

    /// <summary>
    /// Method to obtain the portion of a data set that surrounds the sample wavelength.
    /// </summary>
    /// <param name="sampleWl"> The sample wavelength to obtain data from.</param>
    /// <returns> The portion of the data set containing datta across the sample wavelengths.</returns>
    public (float[] Wavelengths, Vector<float> SelectedDataFrames) DataInside(float[] sampleWl)
    {
        var min = sampleWl[0];
        var max = sampleWl[^1];

        var newWavelengths = new List<float>();
        var newData = new List<float>();

        // Keeps the reference order; with no overlap both results are empty.
        for (var i = 0; i < Wavelength.Length; i++)
        {
            if (Wavelength[i] >= min &&  Wavelength[i] <= max)
            {
                newWavelengths.Add(Wavelength[i]);
                newData.Add(Data[i]);
            }
        }
        var wavelengthArray = newWavelengths.ToArray();
        var dataArray = MathNet.Numerics.LinearAlgebra.CreateVector.Dense<float>(newData.ToArray());

        return (wavelengthArray, dataArray);
    }

    /// <summary>
    /// Method to obtain the closest index by comparing values.
    /// </summary>
    /// <param name="value"> The value you want to approximate to the nearest index.</param>
    /// <returns> The approximated index.</returns>
    public int ClosestIndex(float value)
    {
        var closestIndex = 0;
        var smallestDifference = float.MaxValue;
        for (var j = 0; j < Wavelength.Length; j++)
        {
            var difference = Math.Abs(Wavelength[j] - value);
            // Strict less-than keeps the first index on ties.
            if (!(difference < smallestDifference))
                continue;
            closestIndex = j;
            smallestDifference = difference;
        }
        return closestIndex;
    }

    /// <inheritdoc/>
    public override string ToString()
    {
        return Name;
    }

    /// <summary>
    /// Method to obtain the minimum wavelength value in our data.
    /// </summary>
    /// <returns> Minimum wavelength value in our data.</returns>
    public float Min()
    {
        return Wavelength[0];
    }

    /// <summary>
    /// Method to obtain the maximum wavelength value in our data.
    /// </summary>
    /// <returns> The maximum wavelength value in our data.</returns>
    public float Max()
    {
        return Wavelength[^1];
    }

    /// <summary>
    /// Method to read in a list of reference files.
    /// Called by unmixing methods.
    /// </summary>
    /// <param name="folder"> The folder containting reference data.</param>
    /// <param name="endMemberList"> Alist describing what data to lood.</param> 
    /// <returns> A list of the different reference data sets.</returns>
    public static List<string> ReadFiles(string folder, string[] endMemberList)
    {
        var list = new List<string>();
        for (var i = 0; i < endMemberList.Length; i++)
        {
            // Only builds paths; no file is checked for existence here.
            list.Add(Path.Combine(folder, endMemberList[i] + ".txt"));
        }

        return list;
    }

    /// <summary>
    /// Method to combine a list of files into references.
    /// </summary>
    /// <param name="files"> The list of files read from disk.</param>
    /// <returns> A list of references to the files.</returns>
    public static List<Reference> Read(List<string> files)
    {
        var list = new List<Reference>();
        foreach (var file in files)
        {
            list.Add(new Reference(file));
        }

        return list;
    }

    /// <summary>
    /// Helper method to ensure instant deleting of large amounts of data.
    /// </summary>
    public void CleanUp()
    {
        Wavelength = null;
        Data = null;
    }
}


#endregion
