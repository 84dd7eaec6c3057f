/*
 * Maps a zero-based curve area to the index of the category class that claims it. Each included
 * class lists its areas in ExtraInfo as parts joined by "+"; the first character of each part is
 * skipped and the rest parsed as a 1-based area number. Parse errors, and an area claimed twice,
 * which makes Dictionary.Add throw, are rethrown as "Illegal area assignment".
 */
using Jallavia.Breeze.Api.Entry.Factors.Category;

namespace Jallavia.Breeze.Api.Util.Arc;

public class CurveFactor : Dictionary<int, int>
{
    public CurveFactor(CategoryFactor factor)
    {
        foreach (var cl in factor.Classes)
            if (cl.IsIncluded())
            {
                var ai = cl.ExtraInfo;
                if (ai != null && ai.Length > 0)
                {
                    var clIndex = factor.GetClassIndex(cl);
                    var areas = cl.ExtraInfo.Split("+");
                    foreach (var areaString in areas)
                        try
                        {
                            var curveArea = RtDataFormat.ToNumberInt(areaString[1..].Trim());
                            Add(curveArea - 1, clIndex);
                        }
                        catch (Exception e)
                        {
                            throw new Exception("Illegal area assignment: " + areaString + ", error: " + e.Message);
                        }
                }
            }
    }
}
