/*
 * Describes a core registration by its UID, name, description, depth purpose and section code,
 * with UID and Description mapped to XML attributes for XmlSerializer.
 */
using DataTypes.Common;
using Newtonsoft.Json;
using Breeze.API.Entry.Measurements;
using Breeze.API.Libraries;
using Breeze.Helpers;
using Breeze.IO;
using Microsoft.ML;
using Microsoft.ML.Data;
using Microsoft.ML.Trainers;
using OpenCvSharp;
using Breeze.DataTypes.Common;
using Jallavia.BreezeClientCore;

namespace Jallavia.Breeze.Api.Entry.Measurements;

using System.Xml;
using System.Xml.Serialization;

public class CoreReg
{
    [XmlAttribute("UID")]
    public string Uid { get; set; }
    /// <summary>
    /// Name has no XmlAttribute, so XmlSerializer writes it as a child element instead of an
    /// attribute.
    /// </summary>
    public string Name { get; set; }

    [XmlAttribute("Description")]
    public string Description { get; set; }

    public DepthPurpose Purpose { get; set; }
    public int SectionCode { get; set; }

    public enum DepthMode
    {
        Run = 0,
        Depth = 1
    }
}
