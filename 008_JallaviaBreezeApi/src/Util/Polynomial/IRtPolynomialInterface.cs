namespace Jallavia.Breeze.Api.Util.Polynomial;

/// <summary>
/// Marks the lexer and parser of polynomial expressions; their token constants are in
/// RtPolynomialInterfaceFields.
/// </summary>
public interface IRtPolynomialInterface
{
}
