/*
 * Ties a uid, and optionally a segment id, to a list of element indices. The indices are filled in
 * one at a time or parsed from XML text in the compact "1-3,5" form. The nested list finds an
 * entry by uid with a segment match, and the nested map groups one uid's entries by segment and
 * keeps a default for the entry that has no segment.
 */
using System.Runtime.CompilerServices;
using System.Xml;
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Util.XmlProperties;

namespace Jallavia.Breeze.Api.Entry.Analyses;

public class UidIndex
{
    public List<int> IndexList { get; } = [];
    private readonly string uid;
    private readonly Measurement measurement;
    private readonly string seg;

    public UidIndex(string uid, string seg)
    {
        this.uid = uid;
        this.seg = seg;
    }

    public UidIndex(Measurement measurement)
    {
        this.measurement = measurement;
        uid = measurement.Uid;
    }

    /// <summary>
    /// When the entry is built from a measurement, the measurement's current uid is read each time
    /// rather than the one captured at construction.
    /// </summary>
    public string Uid => measurement != null ? measurement.Uid : uid;

    public string Seg => seg;

    /// <summary>
    ///     Add a index, sample/measurement index in the unit of element (not bytes)
    /// </summary>
    public void AddIndex(int index)
    {
        IndexList.Add(index);
    }

    /// <summary>
    ///     Remove a index, sample/measurement index in the unit of element (not bytes)
    /// </summary>
    public void RemoveIndex(int index)
    {
        // Only the first matching entry is removed, so duplicates added through AddIndex stay in
        // the list.
        int i = IndexOf(index);
        if (i >= 0)
        {
            IndexList.RemoveAt(i);
        }
    }

    public int IndexSize => IndexList.Count;

    /// <summary>
    ///     Get the list of index i.e. sample/measurement in the unit of element (not bytes)
    /// </summary>
    public List<int> GetIndexList()
    {
        return IndexList;
    }

    public bool HasIndex(int index)
    {
        return IndexOf(index) >= 0;
    }

    private int IndexOf(int index)
    {
        for (int i = 0; i < IndexList.Count; i++)
        {
            if (index == IndexList[i])
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// The copy uses the uid captured at construction and not the measurement itself, so it stops
    /// following later uid changes on that measurement.
    /// </summary>
    public UidIndex Copy()
    {
        UidIndex copy = new(uid, seg);
        copy.IndexList.AddRange(IndexList);
        return copy;
    }

    /// <summary>
    /// Returns null when the node is null or has no "&lt;name&gt;s" child. Otherwise it reads every
    /// "&lt;name&gt;" element under each such child, taking uid and seg from attributes and indices
    /// from the inner text. For example, the text "1-3,7" gives the indices 1, 2, 3 and 7.
    /// </summary>
    public static UidIndexList Parse(XmlNode node, string name)
    {
        if (node == null || !XmlParserHelper.HasNode(node, name + "s"))
        {
            return null;
        }

        IList<XmlNode> uidIndexNodes = XmlParserHelper.GetNodeList(node, name + "s");
        UidIndexList res = new();

        foreach (XmlNode uidIndex in uidIndexNodes)
        {
            IList<XmlNode> uidIndexList = XmlParserHelper.GetNodeList(uidIndex, name);
            foreach (XmlNode uidIndexNode in uidIndexList)
            {
                string uid = XmlParserHelper.GetAttribute(uidIndexNode, "uid");
                string seg = XmlParserHelper.GetAttribute(uidIndexNode, "seg");
                UidIndex uidIndexObject = new (uid, seg);
                res.Add(uidIndexObject);
                foreach (int index in new CompactIntegerList(uidIndexNode.InnerText))
                {
                    uidIndexObject.AddIndex(index);
                }
            }
        }

        return res;
    }

    public class UidIndexList : List<UidIndex>
    {
        public bool HasUidIndex(string uid, string seg, int index)
        {
            UidIndex i = GetUidIndex(uid, seg);
            return i != null && i.HasIndex(index);
        }

        public UidIndexSegMap GetUidIndexSegMap(string uid)
        {
            return new UidIndexSegMap(this, uid);
        }

        /// <summary>
        /// Returns the first entry whose uid matches. A null segment on either the entry or the
        /// query matches any segment, so list order decides between candidates.
        /// </summary>
        public UidIndex GetUidIndex(string uid, string seg)
        {
            foreach (UidIndex uidIndex in this)
            {
                if (uidIndex.Uid.Equals(uid) &&
                    (uidIndex.Seg == null || seg == null || seg.Equals(uidIndex.Seg)))
                {
                    return uidIndex;
                }
            }

            return null;
        }
    }

    public class UidIndexSegMap
    {
        private readonly Dictionary<string, UidIndex> hashMap = new();
        private readonly UidIndex def;


        /// <summary>
        /// For entries with the given uid, one with no segment becomes the default, and the rest
        /// are keyed by segment. When duplicates occur, the later entry replaces the earlier one.
        /// </summary>
        public UidIndexSegMap(UidIndexList uidIndexList, string uid)
        {
            foreach (UidIndex uidIndex in uidIndexList)
            {
                if (uidIndex.Uid.Equals(uid))
                {
                    if (uidIndex.Seg == null)
                    {
                        def = uidIndex;
                    }
                    else
                    {
                        hashMap[uidIndex.Seg] = uidIndex;
                    }
                }
            }
        }

        /// <summary>
        /// The key is matched by its string form, and when no entry matches, the default is
        /// returned, which can be null.
        /// </summary>
        public UidIndex GetOrDefault(object key)
        {
            if (hashMap.TryGetValue(key?.ToString(), out var item))
            {
                return item;
            }

            return def;
        }

        public void Put(string segId, UidIndex uidIndex)
        {
            hashMap[segId] = uidIndex;
        }
    }
}
