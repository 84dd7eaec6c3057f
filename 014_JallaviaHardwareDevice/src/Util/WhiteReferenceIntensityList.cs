/*
 * Loads per-band reference intensities from a text file and interpolates them at requested
 * wavelengths. There are two layouts. In the delimited one, every line is band and intensity. In
 * the other, the first data line is a count N, followed by N band lines and then N value lines.
 * Intensities above 1 are taken as percentages. Interpolate assumes the bands appear in ascending
 * order, and it returns the inputs unchanged when the list is empty, which is the case with the
 * parameterless constructor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Jallavia.Breeze.Api.Util;

namespace Jallavia.Hardware.Device.Util
{
    public class WhiteReferenceIntensityList
    {
      public record BandIntensity(int Band, float Intensity) {
        public static BandIntensity FromZalneTia(string bandStr, string valueStr) {
          float intensity = DataFormat.ToNumberFloat(valueStr);
          if (float.IsNaN(intensity)) {
            throw new ArgumentException("Reference target value for band: " + bandStr + " is NaN");
          }
          // A value of 95 becomes 0.95, while 0.95 is kept as it is.
          if (intensity > 1) {
            intensity *= 0.01f;
          }
          return new BandIntensity(DataFormat.ToNumberInt(bandStr), intensity);
        }
      };

      public WhiteReferenceIntensityList() {
      }

      private readonly string _file;
      private readonly List<BandIntensity> list = new List<BandIntensity>();

      public WhiteReferenceIntensityList(string file) {
        if (!File.Exists(file)) {
          throw new Exception("Reference target file does not exist: " + file);
        }
        _file = file;
        var lines = File.ReadAllLines(file);
        // Leading header lines are skipped. The first mostly-numeric line decides the layout.
        var firstLine = GetFirstLineWithData(lines);
        var firstLineOfData = lines[firstLine];
        var delimiter = GetDelimiter(firstLineOfData);
        if (delimiter == null) {
            //This is VTF-file
            var numberOfBands = int.Parse(firstLineOfData);
            for (var i = firstLine + 1; i <= firstLine + numberOfBands; i++) {
                // i = first line with band number, j = first line with value 
                var j = i + numberOfBands;
                list.Add(BandIntensity.FromZalneTia(lines[i], lines[j]));
            }
        }
        else {
          // This is ZalneTia file where each line contains band number;intensity
          for (int i = firstLine; i < lines.Length; i++) {
            var lineValues = lines[i].Split(delimiter);
            // Lines after the first data line that do not split into exactly two fields, such as
            // blank lines, are skipped.
            if (lineValues.Length == 2) {
              list.Add(BandIntensity.FromZalneTia(lineValues[0], lineValues[1]));
            }
          }
        }
      }

      /// <summary>
      /// A line counts as data when more than half of its trimmed characters are digits. "450;0.95"
      /// has 6 of 8, while "Band;Value" has none. A blank line gives 0/0, which is NaN, so the test
      /// is false and the line is skipped.
      /// </summary>
      private static int GetFirstLineWithData(string[] lines) {
        for (var index = 0; index < lines.Length; index++) {
          var line = lines[index].Trim();
          var count = 0;
          foreach (var e in line.ToCharArray()) {
            if (char.IsDigit(e)) {
              count++;
            }
          }
          if (((double) count) / line.Length > 0.5) {
            return index;
          }
        }
        throw new Exception("No data found in reflectance target calibration file");
      }

      /// <summary>
      /// A semicolon wins. A comma counts only when a dot is also present. A lone number such as
      /// "12" gives null, which selects the count layout.
      /// </summary>
      private static string GetDelimiter(string firstLine) {
        if (firstLine.Contains(';')) {
          return ";";
        } 
        if (firstLine.Contains(',') && firstLine.Contains('.')) {
          return ",";
        }
        return null;
      }

      public List<WhiteReferenceIntensityList.BandIntensity> List=>list;

      public string FilePath => _file;

      public RtReferenceTarget GetReferenceTarget(string wavelength) {
        return new RtReferenceTarget(Interpolate(wavelength.Split(";")), _file);
      }

      public float[] Interpolate(String[] names) {
        var results = new float[names.Length];
        for (var i = 0; i < names.Length; i++) {
            // NumberStyles.Any with the invariant culture accepts "450" or "450.5". Any other text
            // throws.
            if (!float.TryParse(names[i], NumberStyles.Any, CultureInfo.InvariantCulture, out var nameValue)) {
                throw new Exception("Invalid wavelength name " + names[i] + " for selected reflectance target");
            }
            results[i] = Interpolate(nameValue);
        }
        return results;
      }

      /// <summary>
      /// This finds the first band above the number and interpolates linearly from the band before
      /// it. With 400→0.9 and 500→0.95, the value 450 gives 0.925. Below the first band it returns
      /// the first intensity, and at or above the last band it returns the last intensity.
      /// </summary>
      private float Interpolate(float number)
      {
        if (list.Count == 0)
        {
          return number;
        }
        for (int index = 0; index < list.Count; index++)
        {
          int band = list[index].Band;
          if (band > number)
          {
            float intensity = list[index].Intensity;
            if (index > 0)
            {
              var bandIntensity = list[index - 1];
              int smallerBand = bandIntensity.Band;
              var smallerIntensity = bandIntensity.Intensity;
              if (band > smallerBand)
              {
                return Interpolate(smallerBand, band, smallerIntensity, intensity, number);
              }
            }
            return intensity;
          }
        }
        return list[list.Count-1].Intensity;
      }

      private static float Interpolate(float x1, float x2, float y1, float y2, float x)
      {
        var slope = (y2 - y1) / (x2 - x1);
        var crossing = y1;
        return (slope*(x - x1)) + crossing;
      }
    }
}
