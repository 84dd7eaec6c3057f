/*
 * Parses an arithmetic and logical expression into an RtPolyNode tree by recursive descent, then
 * evaluates the tree in float arithmetic. Precedence runs from loosest to tightest through
 * Expression (or), LogicalAnd, Relation, Additive, Term, Unary, Power and Factor. Each level
 * consumes tokens through Match, which advances the one-token lookahead in _curId. Variables live
 * in _idList: names are matched against any nodes passed to Parse, and their Num values are read
 * at evaluation time, so values can be set after parsing. Comparisons and logic yield 1 or 0, and
 * any positive value counts as true.
 */
using System.Globalization;
using System.Text;

namespace Jallavia.Breeze.Api.Util.Polynomial;

/// <summary>
/// RtPolynomialparser
/// </summary>
public class RtPolynomialParser : IRtPolynomialInterface
{
	private readonly RtLexikator _lexikator = new RtLexikator();
	private readonly List<RtPolyNode> _idList = new List<RtPolyNode>();
	/// <summary>
	/// Lookahead token id: -1 until Parse reads the first token, and 0 once the input is exhausted.
	/// </summary>
	private int _curId = -1;
	private RtPolyNode _root;

	/// <summary>
	/// constructor
	/// </summary>
	public RtPolynomialParser()
	{
	}

	/// <summary>
	/// constructor
	/// </summary>
	/// <param name="polynom"></param>
	/// <param name="idarray"></param>
	public RtPolynomialParser(string polynom, RtPolyNode[] idarray = null)
		: this()
	{
		Parse(polynom, idarray);
	}

	/// <summary> Evaluate expression returns true or false depending on result
	/// </summary>
	public bool EvaluateRelation()
	{
		return RecExecute(_root) > 0.0;
	}

	/// <summary>
	/// Evaluate
	/// </summary>
	public float Evaluate()
	{
		return RecExecute(_root);
	}

	/// <summary> Parses the expression
	/// </summary>
	public RtPolyNode Parse(string polynom, RtPolyNode[] idarray)
	{
		_idList.Clear();
		if (string.IsNullOrEmpty(polynom))
			throw new RtPolynomialException("Expression is empty");
		// Two-character comparisons become single characters that the lexer returns as one token:
		// ">=" becomes ']', "<=" becomes '[', and both "<>" and "!=" become '!'. Relation and
		// RecExecute rely on these codes.
		polynom = polynom.Replace('−', '-').Replace('–', '-').Replace('—', '-').Replace(">=", "]").Replace("<=", "[").Replace("<>", "!")
			.Replace("!=", "!");
		if (idarray != null)
		{
			_idList.AddRange(idarray);
			// Included is cleared here, so after parsing it marks only the supplied variables this
			// expression uses.
			foreach (var polyNode in idarray)
				polyNode.Included = false;
		}
		_lexikator.Polynom = polynom;
		_curId = _lexikator.TokenId;
		// Each pass parses one full expression. Leftover tokens start another pass, and the root
		// ends up as the last expression parsed.
		while (_curId != 0)
			_root = Expression();
		return _root;
	}

	/// <summary>
	/// Return expression as string
	/// </summary>
	public string Polynom => _lexikator.Polynom;

	/// <summary>
	/// Expression: *Id Relation*
	/// </summary>
	/// <returns>Returns a node corresponding to the parsed expression</returns>
	protected internal RtPolyNode Expression()
	{
		// Operators at every level associate to the left. "A or B and C" becomes or(A, and(B, C))
		// because LogicalAnd binds tighter.
		var left = LogicalAnd();
		while (_curId == 124)
		{
			var type = Match(124);
			var right = LogicalAnd();
			left = new RtPolyNode(left, type, right);
		}
		return left;
	}

	/// <summary>
	/// LogicalAnd: Relation *and Relation*
	/// </summary>
	protected internal RtPolyNode LogicalAnd()
	{
		var left = Relation();
		while (_curId == 38)
		{
			var type = Match(38);
			var right = Relation();
			left = new RtPolyNode(left, type, right);
		}
		return left;
	}

	/// <summary> Relation: Additive *'>=' Additive*
	/// Returns a node corresponding to the parsed expression
	/// </summary>
	protected internal RtPolyNode Relation()
	{
		var left = Additive();
		// The accepted codes are '!', '<', '=', '>', '[' and ']'. Comparisons chain left to right,
		// so "3 > 2 > 1" is (3 > 2) > 1, that is 1 > 1, which gives 0.
		while (_curId == 33 || _curId == 60 || _curId == 61 || _curId == 62 || _curId == 91 || _curId == 93)
		{
			var type = Match(_curId);
			var right = Additive();
			left = new RtPolyNode(left, type, right);
		}
		return left;
	}

	/// <summary>
	/// Additive: Term *'+' Term* or Term *'-' Term*
	/// Returns a node corresponding to the parsed expression
	/// </summary>
	protected internal RtPolyNode Additive()
	{
		var left = Term();
		while (_curId == 43 || _curId == 45)
		{
			var type = Match(_curId);
			var right = Term();
			left = new RtPolyNode(left, type, right);
		}
		return left;
	}

	/// <summary>
	/// Term: Unary *'*' Unary* or Unary  *'/' Unary*
	/// </summary>
	protected internal RtPolyNode Term()
	{
		var left = Unary();
		while (_curId == 37 || _curId == 42 || _curId == 47)
		{
			var type = Match(_curId);
			var right = Unary();
			left = new RtPolyNode(left, type, right);
		}
		return left;
	}

	/// <summary>
	/// Unary: '-' Unary or Power
	/// </summary>
	private RtPolyNode Unary()
	{
		// Minus sits above Power in precedence, so "-2^2" becomes UMinus(2^2) and evaluates to -4.
		// The operand goes in Right, and Left stays null.
		if (_curId == 45)
		{
			Match(45);
			return new RtPolyNode(null!, RtPolynomialInterfaceFields.UMinus, Unary());
		}
		return Power();
	}

	/// <summary>
	/// Power: Factor *'^' Factor*
	/// </summary>
	protected internal RtPolyNode Power()
	{
		var left = Factor();
		// '^' also associates to the left: "2^3^2" is (2^3)^2 = 64.
		while (_curId == 94)
		{
			var type = Match(94);
			var right = Factor();
			left = new RtPolyNode(left, type, right);
		}
		return left;
	}

	/// <summary> Factor: *'(' Expression ')'* | 'sin' '(' Factor ')' | 'cos' '(' Factor ')' | 'log' '(' Factor ')' | 'sqrt' '(' Factor ')' | 'exp' '(' Factor ')' | *Number* | *Variable*
	/// Returns a node corresponding to the parsed expression
	/// </summary>
	protected internal RtPolyNode Factor()
	{
		var tokenId = _curId;
		switch (tokenId)
		{
			case RtPolynomialInterfaceFields.Sin:
			case RtPolynomialInterfaceFields.Cos:
			case RtPolynomialInterfaceFields.Log:
			case RtPolynomialInterfaceFields.Sqrt:
			case RtPolynomialInterfaceFields.Exp:
			case RtPolynomialInterfaceFields.INTEGER:
			case RtPolynomialInterfaceFields.ROUND:
			case RtPolynomialInterfaceFields.Log10:
				// Functions require parentheses and take a full expression inside. The node keeps
				// the function's id as its type and the argument in Right.
				var type2 = Match(tokenId);
				Match(40);
				var right = Expression();
				Match(41);
				return new RtPolyNode(null!, type2, right);
			case RtPolynomialInterfaceFields.Inf:
				var rtPolyNode1 = new RtPolyNode(RtPolynomialInterfaceFields.Num, float.PositiveInfinity);
				Match(tokenId);
				return rtPolyNode1;
			case RtPolynomialInterfaceFields.AVG:
				Match(tokenId);
				Match(40);
				// Variable holds the text of the first token inside the parentheses, read when
				// Match(40) advanced the lookahead, so "AVG(X)" yields a shared id node named
				// "AVG#X". The inner expression is parsed only to consume its tokens, and its tree
				// is dropped.
				var idNode1 = GetIdNode("AVG#" + _lexikator.Variable);
				Expression();
				idNode1.Included = true;
				Match(41);
				return idNode1;
			case RtPolynomialInterfaceFields.VAR:
				Match(tokenId);
				Match(40);
				// Expects VAR("name", number). The id node is named "VAR", then the name with
				// special characters removed, then "_" and the number, and its Num starts at that
				// number.
				var variable = _lexikator.Variable;
				Match(RtPolynomialInterfaceFields.String);
				Match(44);
				var num1 = _lexikator.Double;
				Match(RtPolynomialInterfaceFields.Num);
				var str = "VAR" + StringHelper.RemoveSpecialCharacters(variable) + "_" + num1.ToString(CultureInfo.InvariantCulture);
				var idNode2 = GetIdNode(str);
				idNode2.Num = num1;
				idNode2.Included = true;
				Match(41);
				return idNode2;
			case 40:
				Match(40);
				// The Parentheses node keeps the grouping visible to Write; evaluation just passes
				// its Right value through.
				var rtPolyNode2 = new RtPolyNode(null!, RtPolynomialInterfaceFields.Parentheses, Expression());
				Match(41);
				return rtPolyNode2;
			case RtPolynomialInterfaceFields.Id:
				// The same name anywhere in the expression resolves to one node, so setting its
				// Num once affects every use.
				var idNode3 = GetIdNode(_lexikator.Variable);
				idNode3.Included = true;
				Match(tokenId);
				return idNode3;
			case RtPolynomialInterfaceFields.RANGE:
				var idNode4 = GetIdNode(_lexikator.Variable);
				idNode4.Included = true;
				// The shared node is retyped as RANGE. Having no children, it evaluates to its
				// Num.
				idNode4.Type = RtPolynomialInterfaceFields.RANGE;
				Match(tokenId);
				return idNode4;
			case RtPolynomialInterfaceFields.String:
				// String literals keep their original case and become id-typed nodes that are not
				// added to the id list, so they evaluate to NaN.
				var stringNode = new RtPolyNode(_lexikator.Variable, float.NaN);
				Match(tokenId);
				return stringNode;
			case RtPolynomialInterfaceFields.Num:
				var rtPolyNode3 = new RtPolyNode(tokenId, _lexikator.Double);
				Match(tokenId);
				return rtPolyNode3;
			default:
				throw new RtPolynomialException("Unexpected character " + FormatCurrentToken() + " in expression: " + _lexikator.Polynom);
		}
	}

	/// <summary> 
	/// Create a new RtPolyNode if the id does not exist in list
	/// </summary>
	protected internal RtPolyNode GetIdNode(string id)
	{
		// Names compare ignoring case, so a supplied "temp" matches the lexer's upper-cased
		// "TEMP". Unknown names are appended with Num NaN, so IdList shows callers every value
		// they still need to set.
		foreach (var rtPolyNode in _idList)
		{
			if (rtPolyNode.Variable.Equals(id, StringComparison.OrdinalIgnoreCase))
				return rtPolyNode;
		}
		var idNode = new RtPolyNode(id, float.NaN);
		_idList.Add(idNode);
		return idNode;
	}

	/// <summary>
	/// Get Variables
	/// </summary>
	public virtual IList<RtPolyNode> IdList => _idList;

	/// <summary> Match a token with a given id
	/// </summary>
	protected internal int Match(int id)
	{
		// On a match the next token is read at once, so _curId and the lexer text always describe
		// the lookahead token.
		if (_curId == id)
			_curId = _lexikator.TokenId;
		else
		{
			// A wrong token where ')' is expected is reported by its text. Reaching the end of the
			// input reports the missing character instead.
			if (id == 41 && _curId != 0)
				throw new RtPolynomialException("Unexpected character " + FormatCurrentToken() + " before \")\" in expression: " + _lexikator.Polynom);
			throw new RtPolynomialException("Missing match \"" + GetIdName(id) + "\"");
		}
		return id;
	}

	/// <summary>
	/// Format the current token for error display
	/// </summary>
	private string FormatCurrentToken()
	{
		// Prefers the lexer's token text, then the id shown as a character, which covers
		// single-character operators.
		if (!string.IsNullOrEmpty(_lexikator.Variable))
			return "'" + _lexikator.Variable + "'";
		if (_curId > 0 && _curId < ushort.MaxValue)
			return $"'{(char)_curId}'";
		return "'" + GetIdName(_curId) + "'";
	}

	/// <summary> 
	/// Execute the current expression tree with the given values
	/// </summary>
	private static float RecExecute(RtPolyNode node)
	{
		// A null node evaluates to 0, so a missing child reads as 0.
		if (node != null)
		{
			switch (node.Type)
			{
				case 33:
					// float.CompareTo treats two NaNs as equal, so '=' of two unset variables
					// gives 1 and '!' gives 0. In contrast, '<' and '>' give 0 whenever NaN is
					// involved.
					return RecExecute(node.Left).CompareTo(RecExecute(node.Right)) != 0 ? 1f : 0.0f;
				case 37:
					// Both sides are truncated to int first: 7.9 % 3 is 7 % 3 = 1, and a right
					// side that truncates to 0 throws DivideByZeroException.
					return (int)RecExecute(node.Left) % (int)RecExecute(node.Right);
				case 38:
					// '&' here and '|' below short-circuit, so the right side is skipped once the
					// left side already decides the result.
					return RecExecute(node.Left) > 0.0 && RecExecute(node.Right) > 0.0 ? 1f : 0.0f;
				case 42:
					return RecExecute(node.Left) * RecExecute(node.Right);
				case 43:
					return RecExecute(node.Left) + RecExecute(node.Right);
				case 45:
					return RecExecute(node.Left) - RecExecute(node.Right);
				case 47:
					return RecExecute(node.Left) / RecExecute(node.Right);
				case 60:
					return RecExecute(node.Left) < RecExecute(node.Right) ? 1f : 0.0f;
				case 61:
					return RecExecute(node.Left).CompareTo(RecExecute(node.Right)) == 0 ? 1f : 0.0f;
				case 62:
					return RecExecute(node.Left) > RecExecute(node.Right) ? 1f : 0.0f;
				case 91:
					return RecExecute(node.Left) <= RecExecute(node.Right) ? 1f : 0.0f;
				case 93:
					return RecExecute(node.Left) >= RecExecute(node.Right) ? 1f : 0.0f;
				case 94:
					return MathF.Pow(RecExecute(node.Left), RecExecute(node.Right));
				case RtPolynomialInterfaceFields.Num:
				case RtPolynomialInterfaceFields.Id:
				case RtPolynomialInterfaceFields.Variable:
					return node.Num;
				case RtPolynomialInterfaceFields.Sin:
					return MathF.Sin(RecExecute(node.Right));
				case RtPolynomialInterfaceFields.Cos:
					return MathF.Cos(RecExecute(node.Right));
				case RtPolynomialInterfaceFields.Parentheses:
					return RecExecute(node.Right);
				case RtPolynomialInterfaceFields.UMinus:
					return -RecExecute(node.Right);
				case RtPolynomialInterfaceFields.Log:
					var num1 = RecExecute(node.Right);
					return float.IsNaN(num1) || num1 <= 0.0 ? float.NaN : MathF.Log(num1);
				case RtPolynomialInterfaceFields.Sqrt:
					var f = RecExecute(node.Right);
					return float.IsNaN(f) || f < 0.0 ? float.NaN : MathF.Sqrt(f);
				case RtPolynomialInterfaceFields.Exp:
					return MathF.Exp(RecExecute(node.Right));
				case RtPolynomialInterfaceFields.INTEGER:
					// Truncates toward zero, so -2.7 gives -2.
					return (int)RecExecute(node.Right);
				case RtPolynomialInterfaceFields.ROUND:
					// MathF.Round rounds halves to even: 2.5 gives 2 and 3.5 gives 4.
					return MathF.Round(RecExecute(node.Right));
				case RtPolynomialInterfaceFields.Log10:
					var num2 = RecExecute(node.Right);
					return float.IsNaN(num2) || num2 <= 0.0 ? float.NaN : MathF.Log10(num2);
				case RtPolynomialInterfaceFields.RANGE:
					// A range with both children gives their ratio, or NaN when the divisor is 0
					// or NaN; a leaf range returns its Num.
					if (node.Left != null && node.Right != null)
					{
						var v = RecExecute(node.Right);
						return v == 0.0 || float.IsNaN(v) ? float.NaN : RecExecute(node.Left) / v;
					}
					return node.Num;
				case 124:
					return RecExecute(node.Left) > 0.0 || RecExecute(node.Right) > 0.0 ? 1f : 0.0f;
			}
		}
		// Any other node type evaluates to 0.
		return 0.0f;
	}

	/// <summary> 
	/// Get name by id
	/// </summary>
	private static string GetIdName(int id)
	{
		string idName;
		// Ids not in the table print as the character with that code, for example 41 as ')'.
		switch (id)
		{
			case 2001:
				idName = "Method";
				break;
			case 2002:
				idName = "Variable";
				break;
			case 2003:
				idName = "Variable Array";
				break;
			case 2004:
				idName = "Tag";
				break;
			case 3001:
				idName = "If";
				break;
			case 3002:
				idName = "While";
				break;
			case 3003:
				idName = "Foreach";
				break;
			case 3004:
				idName = "End";
				break;
			case 4001:
				idName = "Expression";
				break;
			default:
				idName = ((char)id).ToString();
				break;
		}
		return idName;
	}

	/// <summary> Root of the tree
	/// </summary>
	public virtual RtPolyNode Root => _root;

	/// <summary>
	/// True if tree contains node with given type
	/// </summary>
	public bool Contains(int type)
	{
		return Contains(Root, type);
	}

	private bool Contains(RtPolyNode node, int type)
	{
		// Pre-order search over the whole tree, so it needs a parsed Root.
		if (node.Type == type)
			return true;
		if (node.Left != null && Contains(node.Left, type))
			return true;
		return node.Right != null && Contains(node.Right, type);
	}

	/// <summary>
	/// Formateringsmetod
	/// </summary>
	public override string ToString()
	{
		var sb = new StringBuilder();
		Write(Root, sb);
		return sb.ToString();
	}

	/// <summary> 
	/// Formaterar uttryck och lägger till i en StringBuilder
	/// </summary>
	public void Write(RtPolyNode node, StringBuilder sb)
	{
		// Nodes are written in order: left subtree, the node itself, then the right subtree.
		// Function, unary-minus and parenthesis nodes open a bracket and set flag so it is closed
		// after the right subtree, which writes "-(A+1)" as "-((A + 1))". Binary operators are
		// padded with spaces.
		var flag = false;
		if (node.Left != null)
			Write(node.Left, sb);
		if (node.Type == RtPolynomialInterfaceFields.Num)
		{
			sb.Append(node.FormatNum);
		}
		else if (node.Type == RtPolynomialInterfaceFields.Id)
		{
			// Turns the name built in Factor back into call form: the part before the first '_',
			// without its "VAR" prefix, with Num as the number.
			if (node.Variable.StartsWith("VAR", StringComparison.Ordinal))
			{
				var strArray = node.Variable.Split("_", StringSplitOptions.None);
				sb.Append($"VAR(\"{strArray[0][3..]}\", {node.FormatNum})");
			}
			else if (node.Variable.StartsWith("AVG#", StringComparison.Ordinal))
				sb.Append(node.Variable.Replace("AVG#", "AVG(") + ")");
			else if (node.Field == 17)
			{
				// A Field of 17, which is the VAR token id, prints a plain variable as a VAR call.
				sb.Append($"VAR(\"{node.Variable}\", {node.FormatNum})");
			}
			else
				sb.Append(node.Variable);
		}
		else if (node.Type < RtPolynomialInterfaceFields.Values.Length)
		{
			sb.Append(RtPolynomialInterfaceFields.Values[node.Type]);
			// Parentheses (id 7) already print as "(", so only the other function-like nodes add
			// one.
			if (node.Type != 7)
				sb.Append('(');
			flag = true;
		}
		else
		{
			sb.Append(' ');
			sb.Append(node.FormatType());
			sb.Append(' ');
		}
		if (node.Right != null)
			Write(node.Right, sb);
		if (!flag)
			return;
		sb.Append(')');
	}
}
