/*
 * Splits an expression string into tokens, one per read, for the parser. Setting Polynom resets
 * the position and keeps two copies: an upper-cased one for numbers, names and keywords, and one
 * in the original case for comment and string text. Each read of TokenId skips whitespace,
 * consumes one token, leaves its text in CurToken and returns its id. Numbers, names, keywords,
 * strings and comments get named constants; any other single character is returned as its
 * character code.
 */
using System.Text;

namespace Jallavia.Breeze.Api.Util.Polynomial;

/// <summary>
/// Lexikator class
/// </summary>
public class RtLexikator : IRtPolynomialInterface
{
	/// <summary>
	/// Text of the token last read. Variable, Token and Double all read it, and EvaluateToken may
	/// replace it with a numeric literal.
	/// </summary>
	protected internal StringBuilder CurToken = new StringBuilder();
	private string _polynom = null!;
	private string _polynomOrigCase = null!;
	private int _pos;
	private int _size;

	public float Double => RtDataFormat.ToNumberFloat(Token);

	public string Variable => CurToken.ToString();

	public string Polynom
	{
		get => _polynom;
		set
		{
			// Unicode minus and dash characters become '-', so both copies tokenize them as the
			// subtraction operator.
			var str = value.Replace('−', '-').Replace('–', '-').Replace('—', '-');
			_polynom = str.ToUpper();
			_polynomOrigCase = str;
			_pos = 0;
			_size = str.Length;
		}
	}

	public virtual int Pos => _pos - 1;

	public string Token => CurToken.ToString();

	/// <summary>
	/// Returns next token
	/// </summary>
	/// <returns>Token-id</returns>
	public int TokenId
	{
		get
		{
			CurToken.Length = 0;
			var isFloat = false;
			char ch;
			while (true)
			{
				if (_pos >= _size)
					return RtPolynomialInterfaceFields.Done;
				ch = _polynom[_pos];
				if (ch != '\n' && ch != '\r' && ch != ' ' && ch != '\t')
					break;
				++_pos;
			}
			if (ch == '/' && TryChar(1) == '*')
			{
				var num = 1;
				++_pos;
				ch = NextCharOrigCase();
				while (_pos <= _size)
				{
					if (ch == '/' && TryChar(1) == '*')
					{
						++_pos;
						++num;
						CurToken.Append("/*");
					}
					else if (ch == '*' && TryChar(1) == '/')
					{
						if (--num != 0)
						{
							++_pos;
							CurToken.Append("*/");
						}
						else
							break;
					}
					else
						CurToken.Append(ch);
					ch = NextCharOrigCase();
				}
				_pos += 2;
				return RtPolynomialInterfaceFields.Comment;
			}
			// Either quote opens a string, and only the same quote closes it. Reaching the end of
			// the input first gives SynError.
			if (ch == '"' || ch == '\'')
			{
				var ch1 = ch;
				for (ch = NextCharOrigCase(); _pos <= _size && ch != ch1; ch = NextCharOrigCase())
					CurToken.Append(ch);
				if (ch != ch1)
					return RtPolynomialInterfaceFields.SynError;
				++_pos;
				return RtPolynomialInterfaceFields.String;
			}
			// Both '.' and ',' count as the decimal point. "3.5" gives Num, a second separator as
			// in "1.2.3" gives SynError, and a trailing separator as in "3." gives Error.
			if (char.IsDigit(ch))
			{
				while (_pos < _size && (char.IsDigit(ch) || IsDot(ch)))
				{
					if (IsDot(ch))
					{
						if (isFloat)
							return RtPolynomialInterfaceFields.SynError;
						isFloat = true;
					}
					CurToken.Append(ch);
					ch = NextChar();
				}
				return !IsDot(_polynom[_pos - 1]) ? RtPolynomialInterfaceFields.Num : RtPolynomialInterfaceFields.Error;
			}
			if (char.IsLetter(ch) || ch == '$' || ch == '_')
			{
				// After the first character, names may contain letters, digits, '$', '_', '.' and
				// ':'. The text comes from the upper-cased copy, so keywords match in any case.
				while (_pos <= _size && (char.IsLetter(ch) || char.IsDigit(ch) || ch == '$' || ch == '_' || ch == '.' || ch == ':'))
				{
					CurToken.Append(ch);
					ch = NextChar();
				}
				return EvaluateToken();
			}
			// Any other character is its own token, returned as its code, for example '(' as 40
			// and '+' as 43.
			CurToken.Length = 1;
			CurToken[0] = ch;
			++_pos;
			return ch;
		}
	}

	/// <summary> Returns the token id of the current word
	/// </summary>
	/// <returns>Token id</returns>
	protected internal int EvaluateToken()
	{
		var token = CurToken.ToString();
		if (token.Equals("TRUE"))
		{
			CurToken = new StringBuilder("1");
			return RtPolynomialInterfaceFields.Num;
		}
		if (token.Equals("FALSE"))
		{
			CurToken = new StringBuilder("0");
			return RtPolynomialInterfaceFields.Num;
		}
		if (token.Equals("PI"))
		{
			CurToken = new StringBuilder("3.14159265358979323846");
			return RtPolynomialInterfaceFields.Num;
		}
		if (token.Equals("SIN"))
			return RtPolynomialInterfaceFields.Sin;
		if (token.Equals("COS"))
			return RtPolynomialInterfaceFields.Cos;
		if (token.Equals("LOG"))
			return RtPolynomialInterfaceFields.Log;
		if (token.Equals("LOG10"))
			return RtPolynomialInterfaceFields.Log10;
		if (token.Equals("SQRT"))
			return RtPolynomialInterfaceFields.Sqrt;
		if (token.Equals("EXP"))
			return RtPolynomialInterfaceFields.Exp;
		if (token.Equals("INT") || token.Equals("INTEGER"))
			return RtPolynomialInterfaceFields.INTEGER;
		if (token.Equals("ROUND"))
			return RtPolynomialInterfaceFields.ROUND;
		if (token.Equals("AVG"))
			return RtPolynomialInterfaceFields.AVG;
		if (token.Equals("VAR"))
			return RtPolynomialInterfaceFields.VAR;
		// OR and AND return the codes of '|' and '&', which are the ids the parser and the
		// evaluator use for logical or and logical and.
		if (token.Equals("OR"))
			return 124;
		if (token.Equals("AND"))
			return 38;
		if (token.Equals("INF"))
			return RtPolynomialInterfaceFields.Inf;
		// A colon anywhere in the name, as in "A1:B3", makes it a range; any other non-empty name
		// is a variable.
		if (IsRange(token))
			return RtPolynomialInterfaceFields.RANGE;
		return IsVariable(token) ? RtPolynomialInterfaceFields.Id : RtPolynomialInterfaceFields.Error;
	}

	private static bool IsRange(string token)
	{
		return token.Contains(':');
	}

	private static bool IsVariable(string token)
	{
		return token.Length >= 1;
	}

	private static bool IsDot(char c)
	{
		if (c != ',')
			return c == '.';
		return true;
	}

	/// <summary>
	/// Returns a character after a current one. The method do not increment position
	/// </summary>
	/// <param name="index">Index</param>
	/// <returns>Character</returns>
	protected internal virtual char TryChar(int index)
	{
		var index1 = _pos + index;
		return index1 < _size ? _polynom[index1] : char.MinValue;
	}

	/// <summary>
	/// Increments position and returns the last character
	/// </summary>
	/// <returns>Character</returns>
	private char NextChar()
	{
		var pos = _pos + 1;
		_pos = pos;
		return pos < _size ? _polynom[_pos] : char.MinValue;
	}

	/// <summary>
	/// Increments position and returns the last character
	/// </summary>
	/// <returns>Character</returns>
	private char NextCharOrigCase()
	{
		var pos = _pos + 1;
		_pos = pos;
		return pos < _size ? _polynomOrigCase[_pos] : char.MinValue;
	}
}
