using System.Xml;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Api.Util.XmlProperties;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;

/// <summary>
/// A parameter holding one or more expressions. Written as the param element with one
/// &lt;expression&gt; child per expression; a param with only text is read as one expression.
/// </summary>
public abstract class ExpressionParameter<TExpr, T> : FunctionParameter where TExpr : Expression<T>
{
    protected ExpressionParameter(string name, string idName)
    {
        Name = name;
        IdName = idName;
    }

    public string IdName { get; }

    public List<TExpr> ExpressionLists { get; private set; } = new();

    public void Add(TExpr expression) => ExpressionLists.Add(expression);

    protected internal abstract TExpr CreateList(XmlNode node);

    public override string NodeString => ValueStr;

    public override string ValueStr
    {
        get => string.Join(";", ExpressionLists.Select(e => e.GetExpression));
        set
        {
            if (ExpressionLists.Count > 0)
                ExpressionLists[0].Set(value);
        }
    }

    public override object ValueObj => ValueStr;

    /// <summary>
    /// Binds the variables of every expression to band indices; returns the bands used.
    /// </summary>
    public List<int> PrepareVariables(int cameraId, FunctionTreeNode node, BandNames bandNames)
    {
        var used = new List<int>();
        foreach (var expression in ExpressionLists)
            expression.PrepareVariables(cameraId, node, bandNames, used);
        return used;
    }

    /// <summary>
    /// Moves the band variables of every expression to the optimizer's cut.
    /// </summary>
    public void Optimize(int[] optimizedIncIdxArray)
    {
        foreach (var expression in ExpressionLists)
            expression.Optimize(optimizedIncIdxArray);
    }

    public override void Copy(FunctionParameter parameter)
    {
        if (parameter is ExpressionParameter<TExpr, T> other)
            ExpressionLists = other.ExpressionLists.Select(e => (TExpr)e.Clone(this)).ToList();
    }

    public override void Parse(XmlNode node)
    {
        var expressions = XmlParserHelper.GetNodeList(node, "expression");
        ExpressionLists = new List<TExpr>();
        if (expressions.Count == 0)
        {
            ExpressionLists.Add(CreateList(node));
            return;
        }
        foreach (var expression in expressions)
            ExpressionLists.Add(CreateList(expression));
    }

    public override XmlElement Save(XmlElement functionElement)
    {
        var xmlElement = XmlParserHelper.AddElement(functionElement, "param");
        XmlParserHelper.SetAttribute(xmlElement, "name", Name);
        foreach (var expression in ExpressionLists)
            expression.Save(xmlElement);
        return xmlElement;
    }
}
