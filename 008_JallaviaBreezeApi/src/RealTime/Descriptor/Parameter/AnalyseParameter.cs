using System.Xml;
using Jallavia.Breeze.Api.Entry;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Util.XmlProperties;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;

/// <summary>
/// Names a trained model (analyse) by its uid; "id" means none is chosen. The analyse is looked up
/// in the analyses of the loaded workflow (MasterCache).
/// </summary>
public class AnalyseParameter : FunctionParameter
{
    private const string Unset = "id";
    private Analyse _analyse;

    public AnalyseParameter(string name, IList<Analyse.ModelType> modelTypes)
    {
        Name = name;
        ModelTypes = modelTypes;
        ValueStr = Unset;
    }

    public IList<Analyse.ModelType> ModelTypes { get; }

    public override string NodeString => Analyse?.Name ?? ValueStr;

    public override string ValueStr
    {
        get => base.ValueStr;
        set
        {
            base.ValueStr = value;
            if (_analyse != null && _analyse.Uid != value)
                _analyse = null;
        }
    }

    public override object ValueObj => ValueStr;

    /// <summary>
    /// The chosen analyse, or null when none is chosen or the workflow has no analyse of that uid.
    /// </summary>
    public Analyse Analyse => _analyse ??= ValueStr == Unset ? null : MasterCache.Instance.AnalyseList.Get(ValueStr);

    public Analyse? TryGetAnalyse => Analyse;

    public void SetValue(Analyse analyse)
    {
        _analyse = analyse;
        base.ValueStr = analyse?.Uid ?? Unset;
    }

    public override bool SetValue(object value)
    {
        if (value is Analyse analyse)
        {
            SetValue(analyse);
            return true;
        }
        return base.SetValue(value);
    }

    /// <summary>
    /// With no analyse chosen, takes the first analyse of a matching model type.
    /// </summary>
    public void SetDefaultValueIfNeeded()
    {
        if (Analyse != null)
            return;
        var first = MasterCache.Instance.AnalyseList.FirstOrDefault(a => ModelTypes == null || ModelTypes.Count == 0 ||
                                                                          ModelTypes.Contains(a.Method.Type));
        if (first != null)
            SetValue(first);
    }

    public override void Parse(XmlNode node)
    {
        ValueStr = node.InnerText.Trim();
    }

    public override XmlElement Save(XmlElement functionElement)
    {
        var xmlElement = XmlParserHelper.AddElement(functionElement, "param");
        XmlParserHelper.SetAttribute(xmlElement, "name", Name);
        xmlElement.InnerText = ValueStr;
        return xmlElement;
    }
}
