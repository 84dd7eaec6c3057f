namespace Jallavia.Breeze.Api.Factory;

/// <summary>
/// Inverse of the absorbance module's -log10(reflectance): turns absorbance back into reflectance for
/// images of absorbance frames.
/// </summary>
public static class AbsorbanceToReflectance
{
    public static float Convert(float absorbance) => MathF.Pow(10f, -absorbance);
}
