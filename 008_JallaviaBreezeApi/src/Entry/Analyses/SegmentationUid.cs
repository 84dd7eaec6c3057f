/*
 * Identifies a segmentation by a uid, a numeric level, or both, and reads and writes that identity
 * as attributes of a "segmentation" XML element. When both sides have a uid, equality compares the
 * uids, and otherwise it compares the levels.
 */
using System.Xml;
using Jallavia.Breeze.Api.Util.XmlProperties;

namespace Jallavia.Breeze.Api.Entry.Analyses;

public class SegmentationUid
{
    public string Uid { get; set; }
    /// <summary>
    /// A value of -1 means no level has been set, and the XML constructor keeps it when the level
    /// attribute is absent.
    /// </summary>
    public int Level { get; set; } = -1;

    public SegmentationUid()
    {
    }

    public SegmentationUid(string uid, int level)
    {
        Uid = uid;
        Level = level;
    }

    public SegmentationUid(XmlNode node)
    {
        Uid = XmlParserHelper.GetAttribute(node, "uid");
        string level = XmlParserHelper.GetAttribute(node, "level");
        if (level != null)
        {
            Level = int.Parse(level);
        }
    }

    public void Save(XmlNode node)
    {
        XmlElement name = XmlParserHelper.AddElement(node, "segmentation");
        if (Uid != null)
        {
            name.SetAttribute("uid", Uid);
        }

        name.SetAttribute("level", Level.ToString());
    }

    /// <summary>
    /// Returns true when no level is set or the level is deeper than the given one. For example,
    /// level 3 against 2 gives true, and level 2 against 2 gives false.
    /// </summary>
    public bool LevelChanged(int lastSegmentationLevel)
    {
        return Level is < 0 || Level > lastSegmentationLevel;
    }

    public void SetLevel(int level)
    {
        Level = level;
        // Clearing the uid makes equality fall back to comparing levels.
        Uid = null;
    }

    public override bool Equals(object obj)
    {
        if (obj is SegmentationUid segmentationUid)
        {
            if (segmentationUid.Uid != null && Uid != null)
            {
                return segmentationUid.Uid.Equals(Uid);
            }

            return segmentationUid.Level == Level;
        }

        return ReferenceEquals(this, obj);
    }

    public override int GetHashCode()
    {
        return (Uid != null ? Uid.GetHashCode() : 0) ^ Level.GetHashCode();
    }
}
