/*
 * Base for one function in a function tree. It holds the function's ordered parameters and named
 * outputs, is bound to a module holder and workflow info by Init, and releases the holder in
 * CleanUp. The paired info object creates both new instances and their tree nodes. Clone uses it
 * to build a fresh function and copies parameter values across by position. Parse and Save move
 * parameter values to and from XML, and Optimize is left empty on purpose.
 */
using NLog;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Factors;
using Jallavia.Breeze.Api.Entry.Factors.Category;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using static Jallavia.Breeze.Api.RealTime.RtOptimizer;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Image;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Api.Util.XmlProperties;
using System.Text;
using System.Xml;

namespace Jallavia.Breeze.Api.Entry.Tree.FunctionTree;

public abstract class AbstractBreezeFunction(AbstractBreezeFunctionInfo info) : IOptimizer
{
    private readonly AbstractBreezeFunctionInfo _info = info;
    /// <summary>
    /// Order matters: Clone copies parameters by index and FormatParams writes them in this order.
    /// </summary>
    private readonly List<FunctionParameter> _parameterList = new();
    private readonly List<string> _outputList = new();
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    // The info about the function
    public AbstractBreezeFunctionInfo Info => _info;
    // The name of this function
    public string Name => Info.Name;
    // Output for the function, for example "energy"
    public List<string> Outputs => _outputList;

    public IList<FunctionParameter> ParameterList => _parameterList;
    public RtModuleHolder Holder { get; private set; }
    public WorkflowInfo WorkflowInfo { get; private set; }
    /// <summary>
    /// Returns 0 until Init has supplied workflow info.
    /// </summary>
    public int CameraId => WorkflowInfo?.CameraId ?? 0;

    public virtual Analyse Analyse { get; set; }
    public virtual string AnalyseUid => Analyse?.Uid;
    /// <summary>
    /// By default the index is ignored, so every handler gets the same uid.
    /// </summary>
    public virtual string AnalyseUidForHandler(int index)
    {
        return AnalyseUid;
    }

    /// <summary>
    /// A null here makes GetName fall back to the output string.
    /// </summary>
    public virtual Factor Factor(int index)
    {
        return null;
    }
    public BandNames BandNames { get; private set; }

    public int[] IncIdxArray { get; set; }

    /// <summary>
    /// workflowInfo must not be null, because its band names are read straight away; overrides
    /// should call this base method.
    /// </summary>
    public virtual void Init(RtWorkflow workflow, WorkflowInfo workflowInfo, FunctionTreeNode node, RtModuleHolder holder)
    {
        Holder = holder;
        WorkflowInfo = workflowInfo;
        BandNames = workflowInfo.BandNames;
    }
    public virtual void CleanUp()
    {
        // Holder is nulled after cleanup, so a second call does not clean it again; WorkflowInfo
        // is kept.
        if (Holder != null)
        {
            Holder.CleanUp();
            Holder = null;
        }

        BandNames = null;
    }

    public AbstractBreezeFunction Clone()
    {
        // The new instance carries the info's default parameters, so copying by index relies on
        // both having the same parameter order. The holder is shared rather than copied, so
        // CleanUp on either function cleans it for both. Node, Analyse and IncIdxArray are not
        // carried over.
        AbstractBreezeFunction a = _info.CreateFunction();

        for (int i = 0; i < _parameterList.Count; i++)
        {
            a.GetParameterByIndex(i).Copy(_parameterList[i]);
        }
        a.Holder = Holder;
        a.BandNames = BandNames;
        return a;
    }

    public void AddOutput(string name)
    {
        _outputList.Add(name);
    }

    public void AddParameter(FunctionParameter parameter)
    {
        _parameterList.Add(parameter);
    }


    public FunctionTreeNode CreateNode()
    {
        var node = _info.CreateNode();
        // Links the node back to this function, but does not set this function's Node property.
        node.Function = this;
        return node;
    }

    public virtual CategoryFactor GetExtraClasses()
    {
        return null;
    }

    public string GetOutputString(int i)
    {
        return _outputList[i];
    }

    // Get a parameter
    public FunctionParameter GetParameterByIndex(int index)
    {
        return _parameterList[index];
    }
    public FunctionParameter GetParameterByName(string paramName)
    {
        // Linear search in which the first name match wins. A miss returns null and is traced in
        // the log, except for "apply".
        foreach (var function in _parameterList)
        {
            if (StringHelper.EqualsIgnoreCase(function.Name, in paramName))
            {
                return function;
            }
        }

        if (!paramName.Equals("apply"))
        {
            Logger.Trace("No such parameter: " + paramName + " for function " + Name);
        }
        return null;
    }

   // Parse the operations element in the XML file
   // The operations element will define the flow and parameters for the flow
    public virtual void Parse(XmlNode node)
    {
        var children = XmlParserHelper.GetNodeList(node, "param");

        foreach (var childNode in children)
        {
            var name = XmlParserHelper.GetName(childNode);
            var param = GetParameterByName(name);
            // Unknown names resolve to null and are skipped. Parameters with no matching element
            // keep their current values.
            param?.Parse(childNode);
        }
    }

    // Save the operations element into an XML file for later use
    public virtual void Save(XmlElement functionElement)
    {
        functionElement.SetAttribute("type", Name);
        foreach (var function in ParameterList)
        {
            // Each parameter writes itself into the same element, in list order.
            function.Save(functionElement);
        }
    }
    public AbstractBreezeFunctionInfo.FunctionType InfoType => _info.Type();
    
    public virtual void AddObjectModes(ISet<ObjectMode> modes, int index)
    {
    }

    public String FormatParams()
    {
        // For example, a function named Mean with two parameters yields "Mean@" + first + "@" +
        // second, using each parameter's ToString.
        var builder = new StringBuilder(Info.Name);
        foreach (var param in _parameterList)
        {
            builder.Append('@');
            builder.Append(param);
        }
        return builder.ToString();
    }


    public virtual bool HasResult(int index)
    {
        return true;
    }

    public virtual bool HasThumbnail(int index)
    {
        return false;
    }
    /// <summary>
    /// Kept empty on purpose so optimization does not recurse into holder sub-models; a function
    /// that reads bands of the cut profile moves its own band indexes.
    /// </summary>
    public virtual void Optimize(int[] optimizedIncIdxArray)
    {
        //empty- all rtoptimizers must have an empty implementation of this method to stop recursion into the holders sub models.
    }
    public FunctionTreeNode Node { get; set; }
    public virtual bool AddAnalysisToOutput => true;
    public virtual bool CalculatePixel => true;

    public virtual string GetName(int index)
    {
        Factor factor = Factor(index);
        // Throws if index is past the outputs when no factor is returned.
        return factor != null ? factor.Name : GetOutputString(index).InitialLetter();
    }

    public virtual List<FunctionTreeNode> GetInputNodes()
    {
        // A new list on each call, so callers may modify it.
        return new List<FunctionTreeNode>();
    }
}
