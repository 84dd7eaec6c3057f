/*
 * Holds a categorical factor as an ordered list of root classes, each at the top of a tree of
 * subclasses, and maps stored sample values to classes through each class's ValueIdx. Lookups by
 * name, value or group name search depth-first through the trees. MaxSize comes from the largest
 * ValueIdx and sizes colour tables and root maps. Group first pins position-based values into
 * Index, so that moving classes does not change which stored value they stand for, and Ungroup
 * reinserts members by their Index. The factor loads and saves XML class by class through
 * CatClass, and can also clone, merge, sync with another factor and write an ENVI classification
 * header.
 */
using System.Text;
using System.Xml;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Util;
using SkiaSharp;

namespace Jallavia.Breeze.Api.Entry.Factors.Category;

public sealed class CategoryFactor : Factor, IEnumerable<CatClass>
{
    public const string XmlNodeName = "qualitative";

    public enum CategoryBy
    {
        Manual,
        Group,
        Measurement
    }

    public List<CatClass> Classes { get; set; } = [];

    public CategoryBy By { get; set; }
    public bool IsGrouped { get; set; }
    public bool SupportGroupings { get; set; }

    /// <summary>
    /// By default a "-" no-class is added first, so it usually takes value 0; Clone passes false so
    /// that no second one is created.
    /// </summary>
    public CategoryFactor(string name, bool addNoClass = true, string uid = null) : base(name, uid)
    {
        if (addNoClass)
        {
            AddNoClass();
        }
    }

    public CategoryFactor(XmlNamedNodeMap attributes) : base(attributes)
    {
        // supportsGroupings is read leniently: a missing or unparsable value leaves it false.
        // ToEnum is given Manual as the default for by.
        var supportsGroupings = attributes.GetNamedItem("supportsGroupings")?.InnerText;
        if (bool.TryParse(supportsGroupings, out var sg))
        {
            SupportGroupings = sg;
        }

        By = attributes.GetNamedItem("by").ToEnum(CategoryBy.Manual);
    }

    public override XmlElement Save(XmlElement variablesNode, bool incAdded = true)
    {
        var factorNode = base.Save(variablesNode, incAdded);
        // by is written only when it differs from Manual, which matches the constructor's default.
        if (!By.Equals(CategoryBy.Manual))
        {
            factorNode.SetAttribute("by", By.ToString());
        }

        factorNode.SetAttribute("supportsGroupings", SupportGroupings.ToString());
        return factorNode;
    }

    public override void AppendXMLSettings(XmlElement element, bool incAdded = true)
    {
        foreach (var c in Classes)
        {
            // When incAdded is false, classes whose ExtraInfo is "Added" are left out.
            if (incAdded || !c.IsAdded())
            {
                c.Save(element);
            }
        }
    }

    public void AddNoClass()
    {
        var catClass = AddClass("-");
        catClass.IsNoClass = true;
        catClass.Color = "red";
    }

    public void AddClass(CatClass cat)
    {
        Classes.Add(cat);
    }

    /// <summary>
    /// When a root class already has this name, ignoring case, an existing class is returned
    /// instead of a new one being added.
    /// </summary>
    public CatClass AddClass(string name)
    {
        if (ClassExists(name))
        {
            return GetClass(name);
        }

        var catClass = new CatClass(name, this);
        AddClass(catClass);
        return catClass;
    }

    public byte[][][] CreateClassColorIndexFromClassTypes(bool useblending, double offset)
    {
        // Builds a 256 by MaxSize by 4 RGBA table. Row 255 holds each class's own colour at its
        // ValueIdx. Rows 0 to 254 either copy it or, with blending, pass it to BlendDark with
        // factor i/256, so row 128 uses 0.5 and the given offset. Alpha is always 255, and each
        // ValueIdx fits because MaxSize is the largest ValueIdx plus one.
        byte[][][] classColorIndex = RectangularArrays.ReturnRectangularByteArray3d(256, MaxSize(), 4);
        var maxi = classColorIndex.Length - 1;
        ForEveryClass(catClass =>
        {
            var valueIdx = catClass.ValueIdx;
            var c = catClass.SKColor();
            SetColorArray(classColorIndex[maxi][valueIdx], c);
            for (var i = 0; i < classColorIndex.Length - 1; i++)
            {
                for (var j = 0; j < 3; j++)
                {
                    if (useblending)
                    {
                        var f = (double)i / classColorIndex.Length;
                        classColorIndex[i][valueIdx][j] = RtPerfectSpread.BlendDark(classColorIndex[maxi][valueIdx][j], f, offset);
                    }
                    else
                    {
                        classColorIndex[i][valueIdx][j] = classColorIndex[maxi][valueIdx][j];
                    }
                }

                classColorIndex[i][valueIdx][3] = 255;
            }
        });
        return classColorIndex;
    }

    public static void SetColorArray(byte[] colorArray, SKColor color)
    {
        colorArray[0] = color.Red;
        colorArray[1] = color.Green;
        colorArray[2] = color.Blue;
        colorArray[3] = 255;
    }

    public override Factor Clone(bool keepUid = false)
    {
        // Classes are cloned and bound to the new factor. The uid is kept only when asked;
        // otherwise the base constructor gets null.
        var clonedFactor = new CategoryFactor(Name, false, keepUid ? Uid : null)
        {
            SupportGroupings = SupportGroupings
        };
        foreach (var original in this)
        {
            clonedFactor.AddClass(original.Clone(clonedFactor));
        }

        return clonedFactor;
    }

    public CatClass GetClass(int index)
    {
        return index < 0 || index >= Classes.Count ? null : Classes[index];
    }

    public CatClass GetClass(Sample sample)
    {
        // A missing sample maps to the first root class, normally the "-" class added by the
        // constructor, or to null when there are no classes.
        if (IsMissing(sample))
        {
            return Classes.Count == 0 ? null : Classes[0];
        }

        return GetClassByValueIdx((int)sample.SampleValues.GetValue(this).Value);
    }

    /// <summary>
    /// True when there is no sample or value, when the value is not below MaxSize(), when no class
    /// matches it, or when the matching class is named "-".
    /// </summary>
    public bool IsMissing(Sample sample)
    {
        if (sample != null)
        {
            var sampleValue = sample.SampleValues.GetValue(this);
            if (sampleValue != null)
            {
                var classValue = (int)sampleValue.Value;
                if (classValue < MaxSize())
                {
                    var c = GetClassByValueIdx(classValue);
                    if (c != null)
                    {
                        return "-".Equals(c.Name);
                    }
                }
            }
        }

        return true;
    }

    public int GetClassIndex(string className)
    {
        var ci = GetClass(className);
        if (ci != null)
        {
            return GetClassIndex(ci);
        }

        // Unknown names give 0, the same as a null class in the overload below.
        return 0;
    }

    public int GetClassIndex(CatClass c)
    {
        // An explicit Index wins over the position in the root list.
        return c == null ? 0 : c.Index ?? IndexOf(c);
    }

    public CatClass GetClass(string className)
    {
        return GetClass(Classes, className, null);
    }

    public CatClass GetClassByGroupedName(string groupedName)
    {
        return GetClassFromGroupName(Classes, groupedName);
    }

    public CatClass GetClassByUid(string uid)
    {
        foreach (var catClass in Classes)
        {
            if (uid.Equals(catClass.Uid))
            {
                return catClass;
            }
        }

        return null;
    }

    public CatClass GetClassByValueIdx(int valueIdx)
    {
        return GetClass(Classes, null, valueIdx);
    }

    public CatClass GetNoClass()
    {
        foreach (var catClass in Classes)
        {
            if (catClass.IsNoClass)
            {
                return catClass;
            }
        }

        return null;
    }

    public int GetNoClassIndex()
    {
        var noClass = GetNoClass();
        if (noClass != null)
        {
            return GetClassIndex(noClass);
        }

        return 0;
    }

    /// <summary>
    /// Depth-first with the parent checked before its subclasses. GroupName is compared exactly, so
    /// a null groupedName matches the first class without a group name.
    /// </summary>
    private static CatClass GetClassFromGroupName(IEnumerable<CatClass> list, string groupedName)
    {
        foreach (var catClass in list)
        {
            if (catClass.GroupName == groupedName)
            {
                return catClass;
            }

            var wantedClass = GetClassFromGroupName(catClass.SubClasses, groupedName);
            if (wantedClass != null)
            {
                return wantedClass;
            }
        }

        return null;
    }

    /// <summary>
    /// A class matches by name ignoring case or by ValueIdx. The search is depth-first with the
    /// parent checked first, and the first hit is returned.
    /// </summary>
    private static CatClass GetClass(IEnumerable<CatClass> list, string className, int? index)
    {
        foreach (var catClass in list)
        {
            if (className != null && catClass.Name.Equals(className, StringComparison.CurrentCultureIgnoreCase) ||
                (index != null && index == catClass.ValueIdx))
            {
                return catClass;
            }

            var match = GetClass(catClass.SubClasses, className, index);
            if (match != null)
            {
                return match;
            }
        }

        return null;
    }

    public int ClassCount => Classes.Count;

    /// <summary>
    /// One past the largest ValueIdx across all trees: values 0, 1 and 5 give 6.
    /// </summary>
    public int MaxSize()
    {
        return MaxIndex() + 1;
    }

    public int MaxIndex()
    {
        return (int)MinMaxIndex().MaxOrDefault();
    }

    public MinMax MinMaxIndex()
    {
        var minMax = new MinMax();
        ForEveryClass(catClass => minMax.Add(catClass.ValueIdx));
        return minMax;
    }

    public bool HasChanged { get; internal set; }

    /// <summary>
    /// The loop matches by reference. The List IndexOf fallback uses CatClass.Equals, so a
    /// different instance with the same name is still found, and -1 comes back when neither
    /// matches.
    /// </summary>
    public int IndexOf(CatClass catClass)
    {
        for (var i = 0; i < Classes.Count; i++)
        {
            if (Classes[i] == catClass)
            {
                return i;
            }
        }

        return Classes.IndexOf(catClass);
    }

    public IEnumerator<CatClass> GetEnumerator() => Classes.GetEnumerator();

    private bool ClassExists(string name)
    {
        foreach (var catClass in this)
        {
            if (catClass.Name.Equals(name, StringComparison.CurrentCultureIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Only child elements named class, ignoring case, become root classes; no "-" class is added,
    /// because the XML constructor is used.
    /// </summary>
    public static CategoryFactor AddCategoryFactor(XmlNode node)
    {
        var categoryFactor = new CategoryFactor(node.Attributes);
        var childNodes = node.ChildNodes;
        for (var j = 0; j < childNodes.Count; j++)
        {
            var classNode = childNodes.Item(j);
            if (classNode.Name.ToLower().Equals("class"))
            {
                categoryFactor.AddClass(new CatClass(classNode, categoryFactor));
            }
        }

        return categoryFactor;
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>
    /// The group is named by SuggestName from its members.
    /// </summary>
    public CatClass Group(IList<CatClass> classes)
    {
        return Group(classes, SuggestName(classes));
    }

    public CatClass Group(IList<CatClass> classes, string name)
    {
        // Every class first gets its current ValueIdx pinned into Index, because removing members
        // from Classes would otherwise shift position-based values. The group takes MaxSize as its
        // value, and a root class that already has the name becomes the group. With roots "-", A
        // and B at 0, 1 and 2, grouping A and B adds "A,B" with Index 3 and leaves roots "-" and
        // "A,B", with A and B as included subclasses.
        ForEveryClass(catClass => { catClass.Index = catClass.ValueIdx; });
        var index = MaxSize();
        var catClass = AddClass(name);
        catClass.Index = index;
        foreach (var c in classes)
        {
            catClass.AddSubClass(c);
            Classes.Remove(c);
            c.SetIncluded(true);
        }

        return catClass;
    }

    public static string SuggestName(IList<CatClass> classes)
    {
        // Names joined by commas without spaces, so A and B give "A,B".
        var stringBuilder = new StringBuilder();
        foreach (var catClass in classes)
        {
            if (stringBuilder.Length > 0)
            {
                stringBuilder.Append(',');
            }

            stringBuilder.Append(catClass.Name);
        }

        return stringBuilder.ToString();
    }

    public void Ungroup(CatClass group)
    {
        // Each member goes back into the root list in front of the first root class whose ValueIdx
        // is larger than its Index, which keeps roots ordered by value; members without an Index
        // go to the end. Members take the group's parent as their own, and the group is then
        // removed.
        foreach (var c in group.SubClasses)
        {
            var valueIdx = c.Index;
            if (valueIdx != null)
            {
                var i = 0;
                for (; i < Classes.Count; i++)
                {
                    if (Classes[i].ValueIdx > valueIdx)
                    {
                        break;
                    }
                }

                Classes.Insert(i, c);
            }
            else
            {
                Classes.Add(c);
            }

            c.Parent = group.Parent;
        }

        Classes.Remove(group);
    }

    public string GetClassificationString(int index)
    {
        var catClass = GetClassByValueIdx(index);
        // Excluded classes read as "-"; other classes report the name of their top-level ancestor,
        // so a grouped class reports its group's name.
        return !catClass.IsIncluded() ? "-" : GetRootClass(catClass).Name;
    }

    public static CatClass GetRootClass(CatClass catClass)
    {
        var current = catClass;
        while (current.Parent != null)
        {
            current = current.Parent;
        }

        return current;
    }

    public void Sync(CategoryFactor factor)
    {
        // Inclusion is copied by name, ignoring case, from the other factor, and a root class with
        // no counterpart becomes excluded. Then each group in the other factor is rebuilt here
        // under the same name from the classes found by its subclass names.
        foreach (var c in Classes)
        {
            var fc = factor.GetClass(c.Name);
            c.SetIncluded(fc != null && fc.IsIncluded());
        }

        foreach (var fc in factor.Classes)
        {
            if (fc.SubClasses.Count > 0)
            {
                var removeList = new List<CatClass>();
                foreach (var c in fc.SubClasses)
                {
                    var sc = GetClass(c.Name);
                    if (sc != null)
                    {
                        removeList.Add(sc);
                    }
                }

                if (removeList.Count > 0)
                {
                    Group(removeList, fc.Name);
                }
            }
        }
    }

    public void ForEveryClass(Action<CatClass> callback)
    {
        foreach (var c in Classes)
        {
            c.ForEveryClass(callback);
        }
    }

    public List<CatClass> AllClasses()
    {
        var list = new List<CatClass>();
        ForEveryClass(list.Add);
        return list;
    }

    /// <summary>
    /// Returns the leaf classes of all trees sorted by ValueIdx; CheckHierarchy compares leaves
    /// position by position in this order.
    /// </summary>
    public List<CatClass> Leafs()
    {
        var list = new List<CatClass>();
        ForEveryClass(catClass =>
        {
            if (catClass.SubClasses.Count == 0)
            {
                list.Add(catClass);
            }
        });

        list.Sort((a, b) => a.ValueIdx.CompareTo(b.ValueIdx));
        return list;
    }

    public List<CatClass> IncludedRoot()
    {
        var rootClasses = new List<CatClass>();
        foreach (var c in Classes)
        {
            if (c.IsIncluded())
            {
                rootClasses.Add(c);
            }
        }

        return rootClasses;
    }

    public int[] RootMap()
    {
        // Maps each leaf's value to its root's value: leaves A=1 and B=2 under group 3 set entries
        // 1 and 2 to 3. Values with no leaf, such as groups, stay 0.
        var array = new int[MaxSize()];
        foreach (var leaf in Leafs())
        {
            array[leaf.ValueIdx] = GetRootClass(leaf).ValueIdx;
        }

        return array;
    }

    public override string GetStringValue(Sample sample, int digits = 6)
    {
        var catClass = GetClass(sample);
        if (catClass != null)
        {
            return catClass.Name;
        }

        return "-";
    }

    public CategoryFactor ToGroupedClasses()
    {
        // Works on a clone with the same uid, so the original keeps its names and colours; without
        // groupings the factor itself is returned.
        var supportGroupings = SupportGroupings;

        // Hack to get around of having to store class groupings in the projects
        if (Uid.StartsWith("Usgs") || Uid.StartsWith("Sam"))
        {
            supportGroupings = true;
        }

        if (supportGroupings)
        {
            var grouped = (CategoryFactor)Clone(true);
            grouped.IsGrouped = false;
            var allClasses = grouped.AllClasses();
            foreach (var catClass in allClasses)
            {
                // ExtraInfo is read as name:colour and must contain a colon, so "Water:blue"
                // renames the class to Water with colour blue. Otherwise GroupName and GroupColor
                // are used. Index is pinned before renaming, so each class keeps its stored value.
                // IsGrouped ends true only if some class was renamed.
                if (!string.IsNullOrEmpty(catClass.ExtraInfo))
                {
                    grouped.IsGrouped = true;
                    var split = catClass.ExtraInfo.Split(':');
                    catClass.Index = catClass.ValueIdx;
                    catClass.Name = split[0];
                    catClass.Color = split[1];
                }
                else if (!string.IsNullOrEmpty(catClass.GroupName))
                {
                    grouped.IsGrouped = true;
                    catClass.Index = catClass.ValueIdx;
                    catClass.Name = catClass.GroupName;
                    catClass.Color = catClass.GroupColor;
                }
            }

            return grouped;
        }

        return this;
    }

    public int[] RemoveDuplicates()
    {
        // Keeps the first root class for each exact name and returns, for each old root position,
        // the class index of the class that was kept. Roots "-", A, A without Index give 0, 1, 1
        // and leave "-", A. The indices are computed before Classes is replaced, so they refer to
        // the old positions.
        var names = new Dictionary<string, CatClass>();
        var actual = new List<CatClass>();
        var mapping = new int[Classes.Count];

        for (var i = 0; i < Classes.Count; i++)
        {
            var catClass = Classes[i];
            var name = catClass.Name;
            if (names.TryGetValue(name, out var existing))
            {
                mapping[i] = GetClassIndex(existing);
            }
            else
            {
                names.Add(name, catClass);
                actual.Add(catClass);
                mapping[i] = GetClassIndex(catClass);
            }
        }
        Classes = actual;
        return mapping;
    }

    public string ToEnviClassificationFormat(string name = "")
    {
        // Writes the ENVI header keys classes, class names and class lookup, each prefixed by
        // name. The no-class is written as Unclassified, and the lookup lists a red, green, blue
        // triple for each root class in order.
        var stringBuilder = new StringBuilder();
        stringBuilder.Append($"{name}classes = ");
        stringBuilder.Append(Classes.Count);
        stringBuilder.Append("\n" + name + "class names = {");
        var first = true;
        foreach (var catClass in Classes)
        {
            if (!first)
            {
                stringBuilder.Append(", ");
            }

            if (catClass.IsNoClass)
            {
                stringBuilder.Append("Unclassified");
            }
            else
            {
                stringBuilder.Append(catClass.Name);
            }

            first = false;
        }

        stringBuilder.Append("}\n" + name + "class lookup = {");
        first = true;
        foreach (var catClass in Classes)
        {
            if (!first)
            {
                stringBuilder.Append(", ");
            }

            var color = catClass.SKColor();
            stringBuilder.Append(color.Red);
            stringBuilder.Append(", ");
            stringBuilder.Append(color.Green);
            stringBuilder.Append(", ");
            stringBuilder.Append(color.Blue);
            first = false;
        }

        stringBuilder.Append("}\n");
        return stringBuilder.ToString();
    }

    public static CategoryFactor Merge(params CategoryFactor[] factors)
    {
        // The result starts with its own "-" class. Leaves of each input, except no-classes, are
        // added when no class with the same name ignoring case exists yet, so earlier factors win.
        // The leaf instances themselves are added and keep their Parent and factor.
        var merged = new CategoryFactor("Merged");
        foreach (var factor in factors)
        {
            foreach (var category in factor.Leafs())
            {
                if (category.NoClass)
                {
                    continue;
                }

                if (merged.GetClass(category.Name) == null)
                {
                    merged.AddClass(category);
                }
            }
        }

        return merged;
    }

    public void CheckHierarchy(CategoryFactor other)
    {
        // Compares the value-sorted leaves of both factors, first by count and then by name
        // ignoring case, and throws at the first difference with a 1-based position.
        var thisLeaves = Leafs();
        var otherLeaves = other.Leafs();

        if (thisLeaves.Count != otherLeaves.Count)
        {
            throw new Exception(
                $"Mismatch in category count for '{other.Name}': Expected {thisLeaves.Count} but found {otherLeaves.Count}");
        }

        for (var i = 0; i < thisLeaves.Count; i++)
        {
            var expectedName = thisLeaves[i].Name;
            var foundName = otherLeaves[i].Name;

            if (!expectedName.EqualsIgnoreCase(foundName))
            {
                throw new Exception($"Mismatch in classes name at index {i + 1} for '{other.Name}': " +
                                    $"Expected {thisLeaves[i].Name}, but found {otherLeaves[i].Name}");
            }
        }
    }
}
