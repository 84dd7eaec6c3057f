/*
 * Converts an XML measurement file into a protobuf Sample tree and writes it next to the input as
 * binary. MigrateXmlToProto takes the "measurement" root and hands each "samples" child to
 * AddSamplesToList. AddSamplesToList turns every "sample" element into a Sample through
 * GetProtoSample and recurses into nested "samples", so XML nesting becomes nested Samples lists.
 * GetProtoSample fills one Sample from the element's segmentation attribute and its optional
 * identifiers, settings (path and averages), variables and descriptors nodes. The file is written
 * only if at least one sample was found.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using Google.Protobuf;
using NLog;
using Jallavia.Breeze.Api.Util.XmlProperties;

namespace Jallavia.Breeze.Api.Settings;

public static class SettingsMigrate
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// To be used while transitioning from xml config to protobuf
    /// - read xml file 
    /// - write out to protobuf
    /// </summary>
    /// <param name="filePath">
    /// measurement.xml
    /// </param>
    /// <param name="outfile">
    /// default measurement.dat in same folder as file
    /// </param>
    public static bool MigrateXmlToProto(string filePath, string outfile = null)
    {
        // Top-level container. Its Samples list gets the samples of every top-level "samples"
        // node, and deeper levels hang off those samples.
        var sampleData = new Sample();
        XmlNode root = XmlParserHelper.ParseXmlRoot(
            XmlParserHelper.ParseXmlNodeListFromFile(filePath),
            "measurement");

        // Every "samples" node is converted before Any() checks whether one of them yielded a
        // sample.
        var result = root.ChildNodes.OfType<XmlNode>()
            .Where(n => n.Name == "samples")
            .Select(n => AddSamplesToList(sampleData, n))
            .ToList()
            .Any(x => x);

        // When no sample was found, nothing is written, any existing output file is left as it
        // was, and false is returned.
        if (result)
        {
            if (string.IsNullOrEmpty(outfile)) {
                outfile = Path.Combine(Directory.GetParent(filePath).FullName, "measurement.dat");        
            }
        
            Logger.Debug("Writing file: " + outfile);
            // File.Create overwrites an existing file. The using declaration closes the stream at
            // the end of this if block, after WriteTo has finished.
            using var stream = File.Create(outfile);
            sampleData.WriteTo(stream);
        }

        return result;
    }

    private static bool AddSamplesToList(Sample sampleData, XmlNode node)
    {
        // Becomes true once any non-null "sample" child has been converted. It does not depend on
        // whether nested levels found anything.
        var found = false;
        XmlParserHelper
            .GetNodeList(node, "sample")
            .Where(n => n != null)
            .ToList()
            .ForEach(n =>
            {
                var currentSample = GetProtoSample(n);
                sampleData.Samples.Add(currentSample);
                // Nested "samples" inside a sample are added to that sample's own Samples rather
                // than to the parent, so each recursion level is one level deeper in the proto
                // tree. The recursive return value is not used.
                n.ChildNodes.OfType<XmlNode>()
                    .Where(n => n.Name == "samples")
                    .ToList()
                    .ForEach(innerSample =>
                    {
                        AddSamplesToList(currentSample, innerSample);
                    });
                found = true;
            });
        return found;
    }

    private static Sample GetProtoSample(XmlNode sampleXmlData)
    {
        var segmentation = sampleXmlData.Attributes["segmentation"]?.Value;
        var sample = new Sample();
        if (!string.IsNullOrEmpty(segmentation) )
        {
            // The attribute is read as hexadecimal, so "1A" becomes 26. NumberStyles.HexNumber
            // does not accept a "0x" prefix.
            sample.Segmentation = int.Parse(segmentation, NumberStyles.HexNumber);
        }
                  

        var identifierNode = XmlParserHelper.GetNode(sampleXmlData, "identifiers");
        if (identifierNode != null)
        {
            sample.Identifiers.AddRange(IdentifierToProto(identifierNode));
        }

        var settings = XmlParserHelper.GetNode(sampleXmlData,"settings");
        if (settings != null)
        {
            // Each settings node gives exactly one Path, built from the points in its "path"
            // child.
            var path = new Sample.Types.Path();
            path.Points.AddRange(PathToProto(settings));
            sample.Paths.Add(path);
            // Only the text after the last "]" is used, split on commas and parsed with the
            // invariant culture, so "." is always the decimal separator. For example,
            // "[n]0.5,1.25" gives 0.5 and 1.25; text with no "]" is used whole.
            sample.Averages.AddRange( XmlParserHelper.GetNode(settings, "average")
                .InnerText.Split("]").Last()
                .Split(",")
                .Select( v => float.Parse(v, CultureInfo.InvariantCulture)));
        }

        var variables = XmlParserHelper.GetNode(sampleXmlData, "variables");
        if (variables != null)
        {
            sample.Variables.AddRange(VariableToProto(variables));
        }

        var descriptors = XmlParserHelper.GetNode(sampleXmlData, "descriptors");
        if (descriptors != null) {
            sample.Descriptors.AddRange(DescriptorToProto(descriptors));
        }
        return sample;
    }
    
    private static IEnumerable<Sample.Types.Identifier> IdentifierToProto(XmlNode xmlElement)
    {
        foreach (XmlNode index in xmlElement.ChildNodes)
        {
            yield return new Sample.Types.Identifier(){
                Name = index.Attributes["name"].Value ,
                Value =  index.InnerText
            };
        }
    }
    
    /// <summary>
    /// Descriptors sit two levels down: each child of "descriptors" groups entries, and each entry
    /// gives one DescriptorData. Its id is parsed as decimal and its value as an invariant-culture
    /// float.
    /// </summary>
    private static IEnumerable<Sample.Types.DescriptorData> DescriptorToProto(XmlNode xmlElement)
    {
        foreach (XmlNode correction in xmlElement.ChildNodes)
        {
            foreach (XmlNode index in correction.ChildNodes)
            {
                yield return new Sample.Types.DescriptorData(){ Id =  int.Parse(index.Attributes["id"].Value), Value =  float.Parse(index.InnerText, CultureInfo.InvariantCulture)};
            }
        }
    }
    
    private static IEnumerable<Sample.Types.Variable> VariableToProto(XmlNode xmlElement)
    {
        foreach (XmlNode variableOrClass in xmlElement.ChildNodes)
        {
            var variable = new Sample.Types.Variable();
            // Only an element named "qualitative" becomes a qualitative variable, with its class
            // name and hexadecimal id taken from the first child element. Any other element name
            // is treated as quantitative and must carry a "unit" attribute.
            if (variableOrClass.Name == "qualitative")
            {
                variable.Qualitative = new Sample.Types.Variable.Types.Qualitative()
                {
                    ClassName = variableOrClass.ChildNodes[0].InnerText,
                    Id = int.Parse(variableOrClass.ChildNodes[0].Attributes["id"].Value, NumberStyles.HexNumber)
                };
            }
            else
            {
                variable.Quantitative = new Sample.Types.Variable.Types.Quantitative()
                {
                    Value = float.Parse(variableOrClass.InnerText, CultureInfo.InvariantCulture),
                    Unit = variableOrClass.Attributes["unit"].Value
                };
            }
            
            // Name and hexadecimal id are read from the element itself, in both the qualitative
            // and quantitative cases.
            variable.Name = variableOrClass.Attributes["name"].Value;
            variable.Id = int.Parse(variableOrClass.Attributes["id"].Value, NumberStyles.HexNumber);

            yield return variable;
        }

    }

    private static IEnumerable<Sample.Types.Path.Types.Point> PathToProto(XmlNode xmlElement)
    {
         // As with averages, only the text after the last "]" counts; it is split on commas into
         // integers.
         int[] allPathValues =
                XmlParserHelper.GetNode(xmlElement, "path")
                .InnerText.Split(']').Last()
                .Split(",")
                .Select( int.Parse)
                .ToArray();

        // Values are taken in pairs as X then Y, so "10,20,30,40" gives (10,20) and (30,40). The
        // list must hold an even count; an odd count throws IndexOutOfRangeException when the last
        // pair is read. Parsing happens only when the caller enumerates the result.
        for (var pointIdx = 0; pointIdx < allPathValues.Length; pointIdx = pointIdx + 2)
        {
            yield return new Sample.Types.Path.Types.Point()
            {
                X = allPathValues[pointIdx],
                Y = allPathValues[pointIdx + 1]
            };
        }
    }
}
