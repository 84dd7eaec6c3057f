/*
 * Works out how the classes of a category factor are grouped by the GroupName or ExtraInfo of each
 * class, for factors that IsGrouped accepts. One method maps each class name to the value indexes
 * of its whole group. GetGroups builds the per-class table that DominantMineralDescriptor uses to
 * fold pixel counts into each group's first class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Factors.Category;

namespace Jallavia.Breeze.Api.RealTime.Descriptor;

public static class GroupedClassificationHelper
{

    public static bool IsGrouped(CategoryFactor categoryFactor)
    {
        // Grouping applies to factors whose Uid starts with one of two prefixes or that set
        // SupportGroupings.
        return categoryFactor.Uid.StartsWith("Usgs")
               || categoryFactor.Uid.StartsWith("Sam")
               || categoryFactor.SupportGroupings;
    }

    public static Dictionary<string, IReadOnlyList<int>> GetClassNameToClassIndexesInGroup(CategoryFactor categoryFactor)
    {
        if (!IsGrouped(categoryFactor))
        {
            return new Dictionary<string, IReadOnlyList<int>>();
        }

        var groupNameToClasses = categoryFactor.AllClasses()
            .GroupBy(x => string.IsNullOrEmpty(x.GroupName) ? x.ExtraInfo : x.GroupName)
            .Where(x => x.Key != null)
            .ToDictionary(x => x.Key, x => x.ToList());


        var ret = new Dictionary<string, IReadOnlyList<int>>();

        foreach (var group in groupNameToClasses)
        {
            var classValueIndexes = group.Value.Select(x => x.ValueIdx).ToList();
            foreach (var className in group.Value)
            {
                // Every name in a group maps to the same list, so a name that occurs in two groups
                // ends up with the later group's list.
                ret[className.Name] = classValueIndexes;
            }
        }

        var singles = categoryFactor.AllClasses().Where(c => c.GroupName == null && c.ExtraInfo == null);
        foreach (var catClass in singles)
        {
            // TryAdd keeps an existing grouped entry. A class with an empty GroupName and a null
            // ExtraInfo matches neither pass and gets no entry.
            ret.TryAdd(catClass.Name, [catClass.ValueIdx]);
        }

        return ret;
    }

    public static int[][] GetGroups(CategoryFactor category)
    {
        if (!IsGrouped(category))
        {
            return null;
        }

        Dictionary<string, List<int>> groups = new Dictionary<string, List<int>>();

        for (int i = 0; i < category.ClassCount; i++)
        {
            var catClass = category.GetClass(i);
            if (!string.IsNullOrEmpty(catClass.ExtraInfo) || !string.IsNullOrEmpty(catClass.GroupName))
            {
                // Unlike the name map above, ExtraInfo takes precedence over GroupName here, and
                // groups hold class positions rather than ValueIdx.
                string groupName = string.IsNullOrEmpty(catClass.ExtraInfo) ? catClass.GroupName : catClass.ExtraInfo;
                groups.TryGetValue(groupName, out List<int> values);
                if (values == null)
                {
                    groups.Add(groupName, values = new List<int>());
                }
                values.Add(i);
            }
        }

        // Entries stay null for classes that are not the first of a group, and the first is the
        // lowest position. For example, if classes 1, 3 and 4 share a group, reps[1] is [3, 4]; a
        // one-class group gets an empty array.
        int[][] reps = new int[category.ClassCount][];

        foreach (KeyValuePair<string, List<int>> valuePair in groups)
        {
            if (valuePair.Value.Count > 0)
            {
                reps[valuePair.Value[0]] = new int[valuePair.Value.Count - 1];
                for (int i = 1; i < valuePair.Value.Count; i++)
                {
                    reps[valuePair.Value[0]][i - 1] = valuePair.Value[i];
                }
            }
        }

        return reps;
    }
}
