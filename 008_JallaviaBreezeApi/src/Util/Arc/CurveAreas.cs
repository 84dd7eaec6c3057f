/*
 * Sorts a 2D point into one of the areas cut out by quadratic curves, each fitted through three
 * points as y = pf1 + pf2·x + pf3·x². For n curves the areas are the 2^n above/under combinations,
 * built into _areaChecks on the first GetArea call from the curve count at that moment. The area
 * number is the position of the first combination the point meets.
 */
using Jallavia.Breeze.Api.Entry.Factors.Category;
using static Jallavia.Breeze.Api.RealTime.RtModelParameters;


namespace Jallavia.Breeze.Api.Util.Arc;

public class CurveAreas
{
    public CurveAreas()
    {
    }

    public CurveAreas(RtModel rtModel)
    {
        // The count comes from the module named "Base", and the curves sit in modules "curve1" to
        // "curveN", so numbering is 1-based here.
        var nrOfCurves = rtModel.GetModule("Base").GetScalarInt("curves", 0);

        for (var i = 1; i <= nrOfCurves; i++) List.Add(new CurveClass(rtModel.GetModule("curve" + i)));
    }

    public List<CurveClass> List { get; } = [];

    /// <summary>
    /// One entry per area, indexed by area number; element i says the point must be above curve i
    /// (true) or under it (false).
    /// </summary>
    private readonly List<bool[]> _areaChecks = [];

    public void Add(CurveClass curve)
    {
        List.Add(curve);
    }

    public void DoPolyfit()
    {
        foreach (var curve in List) curve.DoPolyfit();
    }

    public int GetArea(float x, float y)
    {
        var result = 0;
        var nrOfCurves = List.Count;
        if (nrOfCurves > 0)
        {
            if (_areaChecks.Count == 0)
            {
                // Improve performance by only calculate _areaChecks once
                var sides = new bool[nrOfCurves];
                // Fills all 2^n combinations in a fixed order; with two curves: 0 = above both, 1
                // = above the first and under the second, 2 = under the first and above the
                // second, 3 = under both.
                SetAreaChecksRecursive(0, sides);
            }

            for (var artifactIndex = 0; artifactIndex < _areaChecks.Count; artifactIndex++)
            {
                var areaChecksSubArray = _areaChecks[artifactIndex];
                var curveCheck = true;
                for (var curveIndex = 0; curveIndex < areaChecksSubArray.Length; curveIndex++)
                {
                    var checkType = areaChecksSubArray[curveIndex];
                    if (!List[curveIndex].Is(x, y, checkType))
                    {
                        curveCheck = false;
                        break;
                    }
                }

                if (curveCheck)
                {
                    result = artifactIndex;
                    break;
                }
            }
        }

        return result;
    }

    // Recursive help function to produce all area checks combinations
    private void SetAreaChecksRecursive(int index, bool[] sides)
    {
        if (index == List.Count)
        {
            // The clone is needed because the same sides array is rewritten as the recursion
            // backtracks; storing it directly would leave every entry equal.
            _areaChecks.Add((bool[])sides.Clone());
            return;
        }

        // Try with sides[index] = true
        sides[index] = true;
        SetAreaChecksRecursive(index + 1, sides);

        // Try with sides[index] = false
        sides[index] = false;
        SetAreaChecksRecursive(index + 1, sides);
    }

    public class CurveClass
    {
        public CurvePoint? p1;
        public CurvePoint? p2;
        public CurvePoint? p3;
        public double pf1;
        public double pf2;
        public double pf3;

        /// <summary>
        /// Builds the points only; the coefficients stay 0, so the curve behaves as y = 0 until
        /// DoPolyfit runs.
        /// </summary>
        public CurveClass(float p1x, float p1y, float p2x, float p2y, float p3x, float p3y)
        {
            p1 = new CurvePoint(p1x, p1y);
            p2 = new CurvePoint(p2x, p2y);
            p3 = new CurvePoint(p3x, p3y);
        }

        /// <summary>
        /// Each of p1, p2 and p3 is read as a float vector whose first two elements are x and y;
        /// the curve is fitted right away.
        /// </summary>
        public CurveClass(RtModuleSetup rtModuleSetup)
        {
            var points = rtModuleSetup.GetVectorFloat("p1");
            p1 = new CurvePoint(points[0], points[1]);

            points = rtModuleSetup.GetVectorFloat("p2");
            p2 = new CurvePoint(points[0], points[1]);

            points = rtModuleSetup.GetVectorFloat("p3");
            p3 = new CurvePoint(points[0], points[1]);

            DoPolyfit();
        }

        public void DoPolyfit()
        {
            // The degree-2 coefficients come back constant term first, so pf1 is the intercept and
            // pf3 the x² factor.
            var result = Polyfit.Perform([p1.x, p2.x, p3.x], [p1.y, p2.y, p3.y], 2);
            pf1 = result[0];
            pf2 = result[1];
            pf3 = result[2];
        }

        public bool Is(float x, float y, bool above)
        {
            if (above) return IsAbove(x, y);

            return IsUnder(x, y);
        }

        public bool IsAbove(float x, float y)
        {
            var yCurve = pf1 + x * pf2 + pf3 * x * x;
            // Points exactly on the curve count as above, while IsUnder compares strictly, so the
            // two tests never both return true for one point.
            return y >= yCurve;
        }

        public bool IsUnder(float x, float y)
        {
            var yCurve = pf1 + x * pf2 + pf3 * x * x;
            return y < yCurve;
        }

        public override string ToString()
        {
            return "Curve (" + p1 + ", " + p2 + ", " + p3 + ")";
        }
    }

    public class CurvePoint
    {
        public float x;
        public float y;

        public CurvePoint(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public override string ToString()
        {
            return RtDataFormat.ToString(x, 3) + ", " + RtDataFormat.ToString(y, 3);
        }
    }
}
