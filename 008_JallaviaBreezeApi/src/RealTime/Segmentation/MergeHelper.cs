/*
 * Joins identified objects according to the separate option: all into one, one per grid row or
 * column, or none at all; the objects are then analysed, and those rejected by the optional object
 * expression are dropped. AnalyseObjects picks the path, MergeByGrid groups objects by the grid
 * cell of their center point, and Merge folds a group into its first object while handling border
 * outlines separately from the other object modes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static Jallavia.Breeze.Api.Entry.Samples.SamplePool;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.Util.Image;
using SeparateEnum = Jallavia.Breeze.Api.RealTime.Descriptor.Parameter.SegmentationParameter.SeparateOption.SeparateEnum;
using SpatialObjectGrid = Jallavia.Breeze.Api.RealTime.Descriptor.IndexOrderDescriptor.SpatialObjectGrid;

namespace Jallavia.Breeze.Api.RealTime.Segmentation;

public class MergeHelper
{
    public static RtObjectIdentificationHelper.RtIdentifiedObjectList AnalyseObjects(IdentifiedObjectPool samplePool, RtObjectIdentificationHelper.RtIdentifiedObjectList identifiedObjectList,
        SegmentationParameter.SeparateOption.SeparateEnum separate, ObjectModes objectModes,
        AbstractHolderSegmentation.ObjectExpressionParameter objectExpression = null)
    {
        // An empty list is returned as is, skipping analysis and the expression filter.
        if (identifiedObjectList.Count == 0)
        {
            return identifiedObjectList;
        }

        switch (separate)
        {
            case SeparateEnum.MergeAll:
                // Merge removes every object after the first from the list it is given, so
                // afterwards this list holds just the merged object.
                MergeHelper.Merge(samplePool, identifiedObjectList, identifiedObjectList.IdMatrix, objectModes);
                break;
            case SeparateEnum.MergeRow:
            case SeparateEnum.MergeColumn:
                // Row and column merging build a new list, which replaces the input from here on.
                identifiedObjectList = MergeByGrid(samplePool, identifiedObjectList, separate, objectModes);
                break;
            default:
                for (int i = 0; i < identifiedObjectList.Count; i++)
                {
                    ((RtIdentifiedObject)identifiedObjectList[i]).AnalyseObject(objectModes);
                }

                break;
        }

        if (objectExpression != null)
        {
            // The loop walks backwards so that RemoveAt does not shift entries that have not yet
            // been tested.
            for (int i = identifiedObjectList.Count - 1; i >= 0; i--)
            {
                if (!objectExpression.Evaluate(identifiedObjectList[i]))
                {
                    identifiedObjectList.RemoveAt(i);
                }
            }
        }

        return identifiedObjectList;
    }

    public static RtObjectIdentificationHelper.RtIdentifiedObjectList MergeByGrid(IdentifiedObjectPool samplePool, RtObjectIdentificationHelper.RtIdentifiedObjectList list,
        SegmentationParameter.SeparateOption.SeparateEnum type, ObjectModes objectModes)
    {
        RtObjectIdentificationHelper.RtIdentifiedObjectList listOut = new RtObjectIdentificationHelper.RtIdentifiedObjectList(list.IdMatrix);
        // Each object is analysed with an empty mode set before the grid reads its center point.
        for (int i = 0; i < list.Count; i++)
        {
            ((RtIdentifiedObject)list[i]).AnalyseObject(new ObjectModes());
        }

        float cellSize = 0.5f;
        SpatialObjectGrid grid = new SpatialObjectGrid(list, cellSize);
        // MergeRow loops over grid rows and matches the second value from GetGrid; MergeColumn
        // loops over columns and matches the first.
        int cnt = type.Equals(SeparateEnum.MergeRow)
            ? grid.Rows
            : grid.Columns;
        for (int i = 0; i < cnt; i++)
        {
            // Each group is a new list, so Merge's removals leave the input list unchanged.
            List<ISpatialObject> objInList = type.Equals(SeparateEnum.MergeRow)
                ? list.Where(obj => grid.GetGrid(obj.CenterPoint).Item2 == i).ToList()
                : list.Where(obj => grid.GetGrid(obj.CenterPoint).Item1 == i).ToList();
            if (objInList.Count > 0)
            {
                listOut.Add(MergeHelper.Merge(samplePool, objInList, list.IdMatrix, objectModes));
            }
        }

        return listOut;
    }

    public static RtIdentifiedObject Merge(IdentifiedObjectPool samplePool, List<ISpatialObject> list, int[][] idMatrix, ObjectModes objectModes)
    {
        // The first object survives as the merge result; callers must pass at least one object,
        // and every entry must be an RtIdentifiedObject.
        RtIdentifiedObject mainObj = (RtIdentifiedObject)list[0];
        bool objectModesBorder = objectModes.IsBorder;
        if (objectModesBorder)
        {
            // Border is removed from the caller's mode set for the duration and restored at the
            // end, so the main outline is built from its own border analysis plus each part's path
            // rather than from the final analysis.
            objectModes.Remove(ObjectMode.Border);
            mainObj.AnalyseObject(new ObjectModes(ObjectMode.Border));
        }

        // From the last entry down to index 1, each object is merged into the first and removed
        // from the list, leaving only the first.
        for (int i = list.Count - 1; i > 0; i--)
        {
            RtIdentifiedObject ro = (RtIdentifiedObject)list[i];
            mainObj.MergeObjects(idMatrix, ro);
            list.RemoveAt(i);
            if (objectModesBorder)
            {
                ro.AnalyseObject(new ObjectModes(ObjectMode.Border));
                mainObj.Path.Add(ro.Path);
            }
            else
            {
                // Without border mode the merged object goes back to the pool; with border mode it
                // is kept, because its path was appended to the main path.
                samplePool.Return(ro);
            }
        }

        // The final analysis runs with the remaining modes, together with a flag saying whether
        // Border was requested.
        mainObj.AnalyseObject(objectModes, objectModesBorder);
        if (objectModesBorder)
        {
            objectModes.Add(ObjectMode.Border);
        }

        return mainObj;
    }
}
