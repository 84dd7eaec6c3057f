/*
 * Reports thirteen shape measurements of a spatial object, optionally scaled from pixels into a
 * chosen length unit. The Unit class works as an ordered enumeration: the order of its Values list
 * sets the output names in the constructor, the layout of the array built in Perform, and the
 * index that ConvertToSi uses to decide which entries to scale once or twice. Init must run before
 * Perform, because it turns the unit text parameter into siFactor. AddObjectModes maps outputs to
 * the extra object modes they need.
 */
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Spatial;

/// <summary>
///     Spatial descriptors
/// </summary>
public sealed class SpatialDescriptor : AbstractDescriptor
{
    /// <summary>
    /// One foot is exactly 304.8 mm, so this factor turns millimetres into feet.
    /// </summary>
    private const double FeetConversion = 1 / 304.8;

    private const double InchesConversion = 1 / 25.4;

    /// <summary>
    /// Rounded factors, chosen only when GetSiFactor is called with version 0.
    /// </summary>
    private const double FeetConversionOld = 0.003281;

    private const double InchesConversionOld = 0.0394;

    private readonly BoolParameter siUnitParameter;

    private readonly TextParameter siTypeParameter;

    /// <summary>
    /// Stays 1, meaning millimetres, until Init reads the unit parameter.
    /// </summary>
    private float siFactor = 1;

    private float siFactorArea = 1;

    public SpatialDescriptor(AbstractDescriptorInfo info) : base(info)
    {
        AddParameter(siUnitParameter = new BoolParameter("siunit", true));
        AddParameter(siTypeParameter = new TextParameter("sitype", "mm"));
        foreach (var unit in Unit.Values) AddOutput(unit.Name);
    }

    public TextParameter Type => siTypeParameter;

    public override void Init(RtWorkflow workflow, WorkflowInfo workflowInfo, FunctionTreeNode node,
        RtModuleHolder holder)
    {
        base.Init(workflow, workflowInfo, node, holder);
        var unit = siTypeParameter.ValueStr;
        // Example: a unit of "cm" gives a factor of 0.1.
        siFactor = (float)GetSiFactor(unit);
        siFactorArea = siFactor * siFactor;
    }

    /// <summary>
    /// Returns the multiplier from millimetres to the named unit; the names are compared exactly,
    /// and any unrecognised name, including "mm", gives 1.
    /// </summary>
    public static double GetSiFactor(string unit, int version = 1)
    {
        if (unit.Equals("cm") || unit.Equals("centimeter")) return 0.1;
        if (unit.Equals("m") || unit.Equals("meter")) return 0.001;
        if (unit.Equals("ft") || unit.Equals("feet"))
        {
            if (version == 0) return FeetConversionOld;
            return FeetConversion;
        }

        if (unit.Equals("\"") || unit.Equals("inches"))
        {
            if (version == 0) return InchesConversionOld;
            return InchesConversion;
        }

        return 1;
    }

    public static double Convert(double value, string from, string to)
    {
        // Goes through millimetres. Example: 5 cm to m is 5 × 0.001 / 0.1 = 0.05.
        return value * GetSiFactor(to) / GetSiFactor(from);
    }

    public override float[] Perform(DescriptorTreeNode node, Sample sample,
        RtFramesAndRefs framesAndRefs, ISpatialObject obj)
    {
        var bb = obj.BoundingBox;
        // The entries must stay in the same order as Unit.Values, because ConvertToSi picks the
        // scaling for each position by index.
        var values = new float[]
        {
            obj.PixelCount,
            obj.Height,
            obj.Width,
            obj.Circumference,
            obj.Regularity,
            obj.Roundness,
            obj.Orientation,
            obj.D1,
            obj.D2,
            obj.CenterPoint.X,
            obj.CenterPoint.Y,
            obj.Max,
            bb.Width * bb.Height
        };
        // Resolution and unit factor are combined into a single scale. Example: resolution 0.5
        // with cm (0.1) gives 0.05, so a length of 40 becomes 2 and an area of 400 becomes 1.
        if (siUnitParameter.ValueBool) return ConvertToSi(values, obj.Resolution * siFactor);
        return values;
    }

    public override void AddObjectModes(ISet<ObjectMode> modes, int index)
    {
        // The index is the output position, which is the same as the position in Unit.Values.
        AddObjectModes(modes, Unit.Values[index]);
    }

    private static void AddObjectModes(ISet<ObjectMode> modes, Unit unit)
    {
        // The modes are added to a set, so outputs that need the same mode add it only once.
        if (unit.RequireRadius()) modes.Add(ObjectMode.Radius);
        if (unit.RequireRotation()) modes.Add(ObjectMode.Rotation);
        if (unit.RequireBorder()) modes.Add(ObjectMode.Border);
    }

    public static void AddModes(ISet<ObjectMode> modes, List<Unit> units)
    {
        foreach (var unit in units) AddObjectModes(modes, unit);
    }

    private static float[] ConvertToSi(float[] values, float resolution)
    {
        // A combined scale within 0.001 of 1 leaves the values unchanged; otherwise the array is
        // changed in place and returned.
        if (Math.Abs(resolution - 1) < 0.001) return values;
        var units = Unit.Values;
        for (var i = 0; i < values.Length; i++)
            if (units[i].Si)
            {
                values[i] *= resolution;
                // Area units are multiplied a second time, so they scale with the square of the
                // length factor.
                if (units[i].Area) values[i] *= resolution;
            }

        return values;
    }

    public new class Info : AbstractDescriptorInfo
    {
        public override AbstractBreezeFunction CreateFunction()
        {
            return new SpatialDescriptor(this);
        }

        public override string Name => "Spatial";
    }

    /// <summary>
    /// An enumeration-like class: each instance records whether it scales with length (Si), with
    /// length squared (Area), or is a percent measure.
    /// </summary>
    public sealed class Unit
    {
        public static readonly Unit Area2 = new(InnerEnum.Area, true, true);

        public static readonly Unit Length = new(InnerEnum.Length, true);

        public static readonly Unit Width = new(InnerEnum.Width, true);

        public static readonly Unit Circumference = new(InnerEnum.Circumference, true);

        public static readonly Unit Regularity = new(InnerEnum.Regularity, false, false, true);

        public static readonly Unit Roundness = new(InnerEnum.Roundness, false, false, true);

        public static readonly Unit Angle = new(InnerEnum.Angle, false);

        public static readonly Unit D1 = new(InnerEnum.D1, true);

        public static readonly Unit D2 = new(InnerEnum.D2, true);

        public static readonly Unit X = new(InnerEnum.X, true);

        public static readonly Unit Y = new(InnerEnum.Y, true);

        public static readonly Unit MaxBorderDistance = new(InnerEnum.MaxBorderDistance, true);

        public static readonly Unit BoundingBoxArea = new(InnerEnum.BoundingBoxArea, true, true);

        public readonly InnerEnum Value;

        static Unit()
        {
            // The order of this list is the output order and must match both InnerEnum and the
            // array built in Perform.
            Values = new List<Unit>();
            Values.Add(Area2);
            Values.Add(Length);
            Values.Add(Width);
            Values.Add(Circumference);
            Values.Add(Regularity);
            Values.Add(Roundness);
            Values.Add(Angle);
            Values.Add(D1);
            Values.Add(D2);
            Values.Add(X);
            Values.Add(Y);
            Values.Add(MaxBorderDistance);
            Values.Add(BoundingBoxArea);
        }

        internal Unit(InnerEnum innerEnum, bool si, bool area = false, bool percent = false)
        {
            Si = si;
            Area = area;
            Percent = percent;
            Value = innerEnum;
        }

        public static IList<Unit> Values { get; }

        public string Name => Value.ToString();

        public bool Si { get; }

        public bool Area { get; }

        public bool Percent { get; }

        public bool RequireRotation()
        {
            // Equals is not overridden, so these checks compare references; this works because
            // each unit is a single static instance.
            return Equals(D1) || Equals(D2) || Equals(Angle);
        }

        public bool RequireRadius()
        {
            return Equals(Roundness);
        }

        public bool RequireBorder()
        {
            return Equals(Circumference) || Equals(Regularity) || Equals(MaxBorderDistance);
        }

        /// <summary>
        /// Returns the raw measurement for this unit with no unit conversion; an unknown value
        /// gives 0.
        /// </summary>
        public float GetValue(ISpatialObject spatialObject)
        {
            float value;
            switch (Value)
            {
                case InnerEnum.Area:
                    value = spatialObject.PixelCount;
                    break;
                case InnerEnum.Circumference:
                    value = spatialObject.Circumference;
                    break;
                case InnerEnum.D1:
                    value = spatialObject.D1;
                    break;
                case InnerEnum.D2:
                    value = spatialObject.D2;
                    break;
                case InnerEnum.Length:
                    value = spatialObject.Height;
                    break;
                case InnerEnum.Angle:
                    value = spatialObject.Orientation;
                    break;
                case InnerEnum.Regularity:
                    value = spatialObject.Regularity;
                    break;
                case InnerEnum.Roundness:
                    value = spatialObject.Roundness;
                    break;
                case InnerEnum.Width:
                    value = spatialObject.Width;
                    break;
                case InnerEnum.X:
                    value = spatialObject.CenterPoint.X;
                    break;
                case InnerEnum.Y:
                    value = spatialObject.CenterPoint.Y;
                    break;
                case InnerEnum.MaxBorderDistance:
                    value = spatialObject.Max;
                    break;
                case InnerEnum.BoundingBoxArea:
                    value = spatialObject.BoundingBox.Width * spatialObject.BoundingBox.Height;
                    break;
                default:
                    value = 0;
                    break;
            }

            return value;
        }

        public override int GetHashCode()
        {
            return Value.GetHashCode();
        }

        public override string ToString()
        {
            return Value.ToString();
        }

        public static Unit? Get(string name)
        {
            // Linear search by name, ignoring case; returns null when no unit matches.
            foreach (var unit in Values)
                if (unit.Name.EqualsIgnoreCase(name))
                    return unit;

            return null;
        }

        public enum InnerEnum
        {
            Area,
            Length,
            Width,
            Circumference,
            Regularity,
            Roundness,
            Angle,
            D1,
            D2,
            X,
            Y,
            MaxBorderDistance,
            BoundingBoxArea
        }
    }
}
