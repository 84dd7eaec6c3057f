using Jallavia.Breeze.Api.Util.Polynomial;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Spatial.expression;

/// <summary>
/// Which member of a sample an expression variable reads (the parser's field codes).
/// </summary>
public enum MemberName : sbyte
{
    /// <summary>A sample variable, written VAR("name", index).</summary>
    Variables = RtPolynomialInterfaceFields.VAR
}
