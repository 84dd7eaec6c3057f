using System.Runtime.CompilerServices;

namespace Jallavia.Breeze.Api.Util.Image;

/// <summary>
/// Modes for describing a detected object.
/// </summary>
public enum ObjectMode
{
    Radius,
    Rotation,
    Border,
    ObjectShape,
    /// <summary>
    ///     Averages, mean and variance weight
    /// </summary>
    Averages
}
