using System.Globalization;

namespace Jallavia.Breeze.Api.Util.Polynomial;

/// <summary>
/// Node in polynomial expression tree
/// </summary>
public class RtPolyNode : ICloneable
{
	/// <summary>
	/// ID of operator (by token)
	/// </summary>
	public int Id;

	/// <summary>
	/// Variable name
	/// </summary>
	public string Variable;

	/// <summary>
	/// Left node
	/// </summary>
	public RtPolyNode Left;

	/// <summary>
	/// Number
	/// </summary>
	public float Num;

	/// <summary>
	/// Right node
	/// </summary>
	public RtPolyNode Right;

	/// <summary>
	/// Type of node accordind to token i Lexikator
	/// </summary>
	public int Type;

	/// <summary> constructor
	/// </summary>
	public RtPolyNode(RtPolyNode left, int type, RtPolyNode right)
	{
		// Num starts as NaN so an operator node never reads as a valid number.
		Left = left;
		Num = float.NaN;
		Right = right;
		Type = type;
	}

	/// <summary> constructor
	/// </summary>
	public RtPolyNode(int type, float num)
		: this(null, type, null)
	{
		Num = num;
	}

	/// <summary> constructor
	/// </summary>
	public RtPolyNode(string variable, float num = float.NaN)
		: this(null, RtPolynomialInterfaceFields.Id, null)
	{
		Variable = variable;
		Num = num;
	}

	/// <summary>
	/// Clone node
	/// </summary>
	public object Clone()
	{
		// Deep copy of both subtrees; Variable is shared, which is fine because strings are
		// immutable.
		var obj = (RtPolyNode)MemberwiseClone();
		if (Left != null)
			obj.Left = (RtPolyNode)Left.Clone();
		if (Right != null)
			obj.Right = (RtPolyNode)Right.Clone();
		return obj;
	}

	/// <summary> Returns true if node has leaves
	/// </summary>
	public bool HasChildren()
	{
		return Left != null || Right != null;
	}


	public string FormatNum => Num.ToString(CultureInfo.InvariantCulture);

	/// <summary>
	/// Format param as array for easier reading in debugger
	/// </summary>
	public object[] Param
	{
		get
		{
			var list = new List<object>();
			CreateParam(list);
			return list.ToArray();
		}
	}

	/// <summary>
	/// Value of the node
	/// </summary>
	public object Value => Num;

	/// <summary>
	/// Value string of the node
	/// </summary>
	public string ValueStr
	{
		get
		{
			var value = Value;
			return (value is double ? RtDataFormat.ToString(value as double?, 6) :
				value is object[] ? string.Join(',', (object[])value) :
				value is double?[] ? string.Join(',', (double?[])value!) :
				value is double[] ? string.Join(',', ((double[])value!).Select(o => o.ToString(CultureInfo.InvariantCulture))) :
				value.ToString())!;
		}
	}

	/// <summary>
	/// True if node has been included in evaluation
	/// </summary>
	public virtual bool Included { get; set; }

	/// <summary>
	/// Field
	/// </summary>
	public sbyte Field { get; set; }

	/// <summary> Create parameters for computation
	/// If node has children, parameter will be the value of the node. Otherwise convert node value (variable or number) to an indata variable
	/// </summary>
	protected internal void CreateParam(IList<object> list)
	{
		switch (Type)
		{
			// Type 35 is '#' and 44 is ',': a comma node is flattened into its two sides in
			// left-to-right order.
			case 35:
				list.Add("#");
				break;
			case 44:
				if (Left != null)
					(Left).CreateParam(list);
				if (Right != null)
					(Right).CreateParam(list);
				break;
			default:
				list.Add(Value);
				break;
		}
	}

	/// <summary>
	/// Format it!
	/// </summary>
	public override string ToString()
	{
		if (Type == RtPolynomialInterfaceFields.Id)
			return "PolyNode: " + Variable + "=" + Num;
		return base.ToString();
	}

	/// <summary>
	/// Format type
	/// </summary>
	public string Format()
	{
		if (Type == RtPolynomialInterfaceFields.Id)
			return Variable;
		if (Type == RtPolynomialInterfaceFields.Num)
			return FormatNum;
		return FormatType();
	}

	/// <summary>
	/// Format type
	/// </summary>
	public string FormatType()
	{
		string str;
		switch (Type)
		{
			// The parser rewrites ">=", "<=" and "<>" to ']', '[' and '!' (93, 91, 33); these
			// cases turn them back into text.
			case 93:
				str = ">=";
				break;
			case 91:
				str = "<=";
				break;
			case 33:
				str = "<>";
				break;
			case 38:
				str = "and";
				break;
			case 124:
				str = "or";
				break;
			default:
				// Any other type is a single-character operator whose code is the type, e.g. 43
				// prints "+".
				str = ((char)Type).ToString();
				break;
		}
		return str;
	}
}
