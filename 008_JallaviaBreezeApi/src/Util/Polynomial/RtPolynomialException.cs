namespace Jallavia.Breeze.Api.Util.Polynomial;

/// <summary>
/// Summary description for RtPolynomialException.
/// </summary>
public class RtPolynomialException : Exception
{
	/// <summary> constructor
	/// </summary>
	public RtPolynomialException(string message)
		: base(message)
	{
	}
}
