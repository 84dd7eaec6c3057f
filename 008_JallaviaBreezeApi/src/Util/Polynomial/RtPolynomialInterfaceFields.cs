/*
 * Token ids shared by the lexer, the parser and the tree nodes. Operators have no constant here
 * because their token id is their character code, so only numbers, names, functions and node kinds
 * get ids.
 */
namespace Jallavia.Breeze.Api.Util.Polynomial;

/// <summary>
/// Tokens
/// </summary>
public static class RtPolynomialInterfaceFields
{
	/// <summary>
	/// These ids sit above the ASCII codes, so they never clash with single-character tokens.
	/// </summary>
	public const int Comment = 1001;
	public const int String = 1002;
	public const string MPi = "3.14159265358979323846";
	public const string True = "1";
	public const string False = "0";
	public const sbyte Done = 0;
	public const sbyte SynError = 1;
	public const sbyte Error = 2;
	public const sbyte Num = 3;
	public const sbyte Sin = 4;
	public const sbyte Cos = 5;
	public const sbyte Id = 6;
	public const sbyte Parentheses = 7;
	public const sbyte UMinus = 8;
	public const sbyte Log = 10;
	public const sbyte Inf = 11;
	public const sbyte Sqrt = 12;
	public const sbyte Exp = 13;
	public const sbyte INTEGER = 14;
	public const sbyte ROUND = 15;
	public const sbyte AVG = 16;
	public const sbyte VAR = 17;
	public const sbyte Log10 = 18;
	public const sbyte RANGE = 19;
	public const int Variable = 2002;

	/// <summary>
	/// Indexed by token id for ids 0 to 18. Write prints the entry followed by '(' for function and
	/// unary-minus nodes, and prints only "(" for Parentheses.
	/// </summary>
	public static readonly string[] Values = new string[] {
		"",
		"synerror",
		"error",
		"num",
		"sin",
		"cos",
		"id",
		"(",
		"-",
		"",
		"log",
		"inf",
		"sqrt",
		"exp",
		"integer",
		"round",
		"avg",
		"var",
		"log10"
	};
}
