/*
 * Evaluates a per-class rule expression against a sample by turning named variables into numbers
 * taken from the sample's spectrum, its descriptors and the pixels of its spatial area.
 * PrepareVariables resets the per-run lists and copies the parameter's modules, class weights and
 * no-class index. PrepareVariable sorts each variable node by its name prefix into the percent,
 * number, connected, class, variable, wire, unit or sibling-descriptor list. Inside then fills
 * each node's Num from those lists, sets the unit nodes by position, and evaluates the parsed
 * relation, so preparation has to come before evaluation.
 */
using Jallavia.Breeze.Api.Entry.Factors.Category;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime.Descriptor.Model;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Segmentation;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Image;
using Jallavia.Breeze.Api.Util.Polynomial;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Api.Util.XmlProperties;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Spatial.expression
{
    public class CatClassExpression : Expression<Sample>
    {
        public CategoryExpressionParameter Parameter;
        /// <summary>
        /// Null when built from XML with a plain id; CategoryExpressionParameter.Configure later
        /// binds the matching class.
        /// </summary>
        private Entry.Factors.Category.CatClass _catClass;
        private readonly string _id;
        private List<DescriptorNode> _descriptorNodeList = new();
        /// <summary>
        /// Each IndexNode pairs a class index with the node that receives the computed value; in
        /// _wireList the index holds the kernel size instead.
        /// </summary>
        private List<IndexNode> _percentList = new();
        private List<IndexNode> _numberList = new();
        private List<IndexNode> _connectedList = new();
        private List<IndexNode> _classList = new();
        private List<RtPolyNode> _variableList = new();
        private List<IndexNode> _wireList = new();
        private float[] _weights;
        private int _cameraId;
        private int _noClassIndex;

        /// <summary>
        /// When this list is empty, Inside reads band values straight from the average profile
        /// instead of from a transformed frame.
        /// </summary>
        private List<IRtModule> _modules = new();

        public CatClassExpression(CatClass catClass, CategoryExpressionParameter parameter)
        {
            _catClass = catClass;
            Parameter = parameter;
        }

        public CatClassExpression(XmlNode node) : base(node)
        {
            _id = XmlParserHelper.GetAttribute(node, "id");
            // Save writes added classes as "##" + color + "##" + name, so such an id is rebuilt
            // into an added class and _id is reduced to its name.
            if (_id.StartsWith("##"))
            {
                _catClass = CatClass.FromAdded(_id);
                _catClass.ExtraInfo = "Added";
                _id = _catClass.Name;
            }
        }

        public RtModelFrame[] ModelFrames { get; internal set; }
        public CategoryFactor Factor { get; set; }
        public DescriptorTreeNode ModelNode { get; set; }

        public override Expression<Sample> Clone(FunctionParameter parameter)
        {
            // The parameter is set on this instance for the base copy and restored after it, so the
            // clone carries the new parameter; every per-run list is then replaced so the clone
            // shares no state with this instance.
            CategoryExpressionParameter ownParameter = Parameter;
            Parameter = (CategoryExpressionParameter)parameter;
            CatClassExpression expression = (CatClassExpression)base.Clone(parameter);
            Parameter = ownParameter;
            expression._descriptorNodeList = new();
            expression._percentList = new();
            expression._numberList = new();
            expression._connectedList = new();
            expression._classList = new();
            expression._variableList = new();
            expression._wireList = new();
            expression._modules = new();
            expression._unitList = new();
            return expression;
        }

        public override XmlElement Save(XmlElement paramElement)
        {
            XmlElement node = base.Save(paramElement);
            if (_catClass != null && _catClass.IsAdded())
            {
                node.SetAttribute("id", "##" + _catClass.Color + "##" + Id);
            }
            else
            {
                node.SetAttribute("id", Id);
            }

            return node;
        }

        /// <summary>
        /// The bound class's name wins over the XML id, so Get and Save see the current class name
        /// after Configure.
        /// </summary>
        public virtual string Id => _catClass == null ? _id : _catClass.Name;

        /// <summary>
        /// Builds one node per unit in Unit.Values order with an upper-case name and a NaN value;
        /// Inside relies on this same order when it assigns unit values by position.
        /// </summary>
        protected internal override RtPolyNode[] IdArray()
        {
            SpatialDescriptor.Unit[] units = SpatialDescriptor.Unit.Values.ToArray();
            RtPolyNode[] rtPolyNodes = new RtPolyNode[units.Length];
            for (int i = 0; i < units.Length; i++)
            {
                rtPolyNodes[i] = new RtPolyNode(units[i].Name.ToUpper(), float.NaN);
            }

            return rtPolyNodes;
        }

        public override void PrepareVariables(int cameraId, FunctionTreeNode node, BandNames bandNames, List<int> usedBandList, bool supportEmpty)
        {
            // The lists are cleared first so that nodes from an earlier preparation don't pile up
            // when the expression is prepared again.
            _modules.Clear();
            _modules.AddRange(Parameter.Modules);
            _descriptorNodeList.Clear();
            _percentList.Clear();
            _numberList.Clear();
            _connectedList.Clear();
            _classList.Clear();
            _variableList.Clear();
            _wireList.Clear();
            _unitList.Clear();

            // The base always receives true for supportEmpty, whatever the caller passed.
            base.PrepareVariables(cameraId, node, bandNames, usedBandList, true);
            _noClassIndex = Parameter.Factor.GetNoClassIndex();
            _weights = Parameter.Weights;
            _cameraId = cameraId;
        }

        protected internal override void PrepareVariable(FunctionTreeNode node, RtPolyNode idNode)
        {
            // Prefixes are tested in this order and the first match wins; the rest of the name is
            // the class name, for example "PERCENTRED" resolves the class "RED", while a bare
            // "PERCENT" uses this expression's own class.
            string variable = idNode.Variable;
            if (variable.StartsWith("PERCENT"))
            {
                AddToList(_percentList, variable[7..], idNode);
                return;
            }

            if (variable.StartsWith("NUMBER"))
            {
                AddToList(_numberList, variable[6..], idNode);
                return;
            }

            if (variable.StartsWith("CONNECTED"))
            {
                AddToList(_connectedList, variable[9..], idNode);
                return;
            }

            if (variable.StartsWith("CLASS"))
            {
                AddToList(_classList, variable[5..], idNode);
                return;
            }

            if (variable.StartsWith("VAR"))
            {
                // For example "VARWIDTH_2" becomes Variable "WIDTH" with Num 2; a VAR name without
                // exactly one underscore falls through to the later checks.
                string[] split = variable[3..].Split("_");
                if (split.Length == 2)
                {
                    idNode.Field = (int)MemberName.Variables;
                    idNode.Variable = split[0];
                    idNode.Num = RtDataFormat.ToNumberFloat(split[1]);
                    _variableList.Add(idNode);
                    return;
                }
            }

            if (variable.StartsWith("ISWIRE"))
            {
                // "ISWIRE" alone gives a 3×3 kernel, and "ISWIRE5" gives 5; a non-numeric suffix
                // keeps 3.
                int minLength = 3;
                string length = variable[6..];
                if (length.Length > 0 && RtDataFormat.IsNumber(length))
                {
                    minLength = RtDataFormat.ToNumberInt(length);
                }

                _wireList.Add(new IndexNode(minLength, idNode));
                return;
            }

            SpatialDescriptor.Unit unit = SpatialDescriptor.Unit.Get(variable);
            if (unit != null)
            {
                _unitList.Add(unit);
            }
            else
            {
                // Names that are not units are matched against sibling tree nodes whose alias,
                // with spaces removed, equals the name ignoring case; only the first match is
                // kept, and a name with no match is not recorded.
                foreach (DescriptorTreeNode sibling in node.GetSiblingNodes())
                {
                    if (sibling == null || !StringHelper.EqualsIgnoreCase(variable, StringHelper.RemoveSpace(sibling.AliasOrNodeString)))
                    {
                        continue;
                    }

                    _descriptorNodeList.Add(new DescriptorNode(sibling.Id, idNode));
                    break;
                }
            }
        }

        private void AddToList(List<IndexNode> list, string name, RtPolyNode idNode)
        {
            CategoryFactor factor = Parameter.Factor;
            // An empty suffix falls back to this expression's own class, which therefore must be
            // set for bare prefixes.
            string className = name.Length > 0 ? name : _catClass.Name;
            CatClass catClass = factor.GetClass(className);
            if (catClass == null)
            {
                // The words none, empty and noclass, in any case, map to the factor's no-class
                // entry when no real class has that name; any other unknown name throws.
                if (StringHelper.EqualsIgnoreCase(className, "none")
                   || StringHelper.EqualsIgnoreCase(className, "empty")
                   || StringHelper.EqualsIgnoreCase(className, "noclass"))
                {
                    catClass = factor.GetNoClass();
                }
            }

            if (catClass == null)
            {
                throw new Exception("Cannot find class with name " + className);
            }

            // The suffix is kept so that Inside can tell an explicit CLASS name from a bare CLASS.
            list.Add(new IndexNode(factor.GetClassIndex(catClass), idNode, name));
        }

        public List<RtPolyNode> Variables => _variableList;

        private List<SpatialDescriptor.Unit> _unitList = new();

        public List<SpatialDescriptor.Unit> Units => _unitList;

        public virtual CatClass CatClass
        {
            get => _catClass;
            set => _catClass = value;
        }

        public virtual int Index(CategoryFactor factor)
        {
            return factor.GetClassIndex(_catClass);
        }

        public override bool Inside(Sample sample, int i)
        {
            if (BandList.Count > 0)
            {
                // Without modules each band's value is the average profile at that band; with
                // modules the profile is turned into a frame, every module is applied in list
                // order, and the transformed value is read.
                if (_modules.Count == 0)
                {
                    float[] profile = sample.SamplePath.GetAverageProfile();
                    foreach (BandNode b in BandList)
                    {
                        b.Node.Num = profile[b.Band];
                    }
                }
                else
                {
                    RtFrame rtFrame = sample.SamplePath.CreateRtFrameFromProfile();
                    foreach (IRtModule module in _modules)
                    {
                        module.Apply(rtFrame.GetFloatMatrix(0), 0);
                    }

                    foreach (BandNode b in BandList)
                    {
                        b.Node.Num = rtFrame[(WavelengthIndex)b.Band, 0];
                    }
                }
            }

            foreach (DescriptorNode d in _descriptorNodeList)
            {
                d.Node.Num = sample.DescriptorHolder[d.Id];
            }

            ISpatialObject baseArea = sample.SpatialObject;
            foreach (IndexNode i1 in _percentList)
            {
                i1.Node.Num = (float)PlsPredClassificationAreaDescriptor.CalcPercent(baseArea, ModelFrames, i1.Index, _noClassIndex, _weights);
            }

            foreach (IndexNode i1 in _numberList)
            {
                i1.Node.Num = PlsPredClassificationAreaDescriptor.CalcNumber(baseArea, ModelFrames, i1.Index);
            }

            foreach (IndexNode i1 in _connectedList)
            {
                i1.Node.Num = PlsPredClassificationAreaDescriptor.CalcMaxConnectedPixels(Parameter.GetOrCreate(_cameraId, baseArea), baseArea, ModelFrames, i1.Index);
            }

            foreach (IndexNode i1 in _classList)
            {
                // CLASSRED yields the constant index of RED, while a bare CLASS yields the
                // sample's value for ModelNode, so ModelNode must be set for bare CLASS.
                i1.Node.Num = i1.Name.Length > 0 ? i1.Index : sample.DescriptorHolder[ModelNode.Id];
            }

            foreach (IndexNode n in _wireList)
            {
                 n.Node.Num = CalculateWire(Parameter.GetOrCreate(_cameraId, baseArea), baseArea, n.Index);
            }

            // Unit values pair with the parser's id nodes by position, up to the shorter of the
            // two lists, matching the order IdArray created.
            IList<RtPolyNode> ids = Parser.IdList;
            IList<SpatialDescriptor.Unit> units = SpatialDescriptor.Unit.Values;
            int min = Math.Min(units.Count, ids.Count);
            for (int j = 0; j < min; j++)
            {
                ids[j].Num = units[j].GetValue(baseArea);
            }

            return Parser.EvaluateRelation();
        }

        /// <summary>
        /// Marks the area's pixels as 1 in the shared matrix, shifted by the bounding box origin
        /// and the padding. For every interior cell it sums a kernelSize×kernelSize window and
        /// counts how often each sum occurs. It returns 1 when the most frequent sum is at most
        /// kernelSize, meaning a typical window holds no more than about one line of set cells. For
        /// example, with kernel 3 a one-pixel-wide stroke gives sums of 3 (→ 1), while a solid blob
        /// gives 9 (→ 0).
        /// </summary>
        private static int CalculateWire(SegmentationMatrix segMatrix, ISpatialObject baseArea, int kernelSize)
        {
            RtRectangle bb = baseArea.BoundingBox;
            int[][] data = segMatrix.Data;
            int padding = segMatrix.Padding;
            baseArea.ForEveryPixel((x, y) =>
            {
                data[y - bb.Y + padding][x - bb.X + padding] = 1;
            });

            int max = 0;
            int maxClass = 0;
            // Sums range from 0 to kernelSize², hence one extra slot.
            int[] counter = new int[kernelSize * kernelSize + 1];
            int offset = kernelSize / 2;
            int maxRows = segMatrix.Rows + padding;
            int maxColumns = segMatrix.Columns + padding;
            for (int y = padding; y < maxRows; y++)
            {
                for (int x = padding; x < maxColumns; x++)
                {
                    int sum = 0;
                    for (int j = 0; j < kernelSize; j++)
                    {
                        for (int i = 0; i < kernelSize; i++)
                        {
                            // The window reaches offset cells past the interior on each side, so
                            // the padding must be at least kernelSize / 2.
                            int xx = x + j - offset;
                            int yy = y + i - offset;
                            sum += data[yy][xx];
                        }
                    }

                    counter[sum]++;
                    // The comparison is strict, so on a tie the sum that first reached the highest
                    // count is kept.
                    if (counter[sum] > max)
                    {
                        max = counter[sum];
                        maxClass = sum;
                    }
                }
            }

            return maxClass <= kernelSize ? 1 : 0;
        }

        private record DescriptorNode(string Id, RtPolyNode Node);

        private record IndexNode(int Index, RtPolyNode Node, string Name = "");
    }
}
