/*
 * Computes one value for a sample from a user-written expression whose variables can be spectral
 * bands, spatial measures, category and property factor values, and the results of enabled sibling
 * descriptors. Init prepares the expression, collects the band indexes it reads and the
 * pretreatment modules, and widens the band set when pretreatments exist. Perform evaluates the
 * expression once per sample over the average spectral profile. FunctionExpression also has a
 * per-pixel path, where SetFrameStack must bind each block's model frames before Evaluate is
 * called for that block's pixel columns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Factors;
using Jallavia.Breeze.Api.Entry.Factors.Category;
using Jallavia.Breeze.Api.Entry.Factors.Property;
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Holder.Method;
using Jallavia.Breeze.Api.RealTime.Descriptor.Spatial;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Image;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.Polynomial;
using ISpatialObject = Jallavia.Breeze.Api.Util.Image.ISpatialObject;

namespace Jallavia.Breeze.Api.RealTime.Descriptor;

public class FunctionDescriptor : AbstractDescriptor, TransformationParameter.ITransformationParameter
{
    public class Info : AbstractDescriptorInfo
    {
        public override AbstractBreezeFunction CreateFunction()
        {
            return new FunctionDescriptor(this);
        }

        public override string Name => "Function";
    }

    private readonly AnalyseParameter _analyseParameter;
    private readonly TransformationParameter _transformationParameter;

    /// <summary>
    /// Transformation modules built for a single block; they are applied in order to the average
    /// profile before band values are read.
    /// </summary>
    private IList<IRtModule> _pretreatments;

    public FunctionDescriptor(AbstractDescriptorInfo info)
        : base(info)
    {
        AddParameter(new TextParameter("predefined", ""));
        AddParameter(Expression = new FunctionExpressionParameter());
        AddParameter(TypeParameter = new TextParameter("type", ""));
        AddParameter(new NumberParameter("min", 0));
        AddParameter(new NumberParameter("max", 100));
        AddParameter(new TextParameter("smooth", ""));
        // Only quantification analyses can be chosen.
        AddParameter(_analyseParameter = new AnalyseParameter("analyse", [Analyse.ModelType.Quantification]));
        AddParameter(_transformationParameter = new TransformationParameter());
        AddOutput("value");
    }

    public IList<IRtModule> Modules(int blocks)
    {
        return _transformationParameter.Modules(blocks);
    }

    public override void Init(Entry.Workflows.RtWorkflow workflow, Entry.Workflows.WorkflowInfo workflowInfo, FunctionTreeNode node, RtModuleHolder holder)
    {
        base.Init(workflow, workflowInfo, node, holder);

        // Band indexes the expression refers to; Optimize later passes an optimized index array on
        // to the expression.
        IncIdxArray = Expression.Prepare(workflow, workflowInfo, node).ToArray();
        if (holder is RtExpressionModuleHolder)
        {
            ((RtExpressionModuleHolder)holder).Init(Expression.Expression.GetExpression, workflow, workflowInfo, node);
        }

        _pretreatments = Modules(1);
        if (_pretreatments.Count > 0 && IncIdxArray.Length > 0)
        {
            // A transformation such as SNV reads the whole profile, so every band is kept.
            IncIdxArray = Enumerable.Range(0, workflowInfo.BandCount.Value).ToArray();
        }
    }

    public override void Optimize(int[] optimizedIncIdxArray)
    {
        Expression.Optimize(optimizedIncIdxArray);
    }

    public override void AddObjectModes(ISet<ObjectMode> modes, int index)
    {
        // Per-sample evaluation reads the average profile, so averages are requested whatever the
        // output index.
        modes.Add(ObjectMode.Averages);
    }

    public override float[] Perform(DescriptorTreeNode node, Sample sample, RtFramesAndRefs framesAndRefs, Jallavia.Breeze.Api.Util.Image.ISpatialObject spatialObject)
    {
        ReferenceValueCopier.SetClosest(framesAndRefs.Measurement, sample);

        // One value, matching the single "value" output added in the constructor.
        return[Expression.Evaluate(sample, _pretreatments)];
    }


    public FunctionExpressionParameter Expression {get;}

    public override Analyse Analyse => _analyseParameter.Analyse;
    /// <summary>
    /// An exact, case-sensitive match with the type text; any other value, including empty, means
    /// no per-pixel calculation.
    /// </summary>
    public override bool CalculatePixel => TypeParameter.ValueStr.Equals("Pixels");

    public TextParameter TypeParameter { get; }


    public class FunctionExpressionParameter : ExpressionParameter<FunctionExpression, float>
    {
        private FunctionExpression _functionExpression;

        public FunctionExpressionParameter()
            : base("expression", "id")
        {
            // The parameter holds one FunctionExpression; CreateList and Copy replace this field,
            // so Evaluate and Prepare follow the expression loaded from XML or copied.
            Add(_functionExpression = new FunctionExpression());
        }

        public float Evaluate(Sample sample, IList<IRtModule> pretreatments)
        {
            return _functionExpression.Evaluate(sample, pretreatments);
        }

        public List<int> Prepare(Entry.Workflows.RtWorkflow workflow, Entry.Workflows.WorkflowInfo workflowInfo, FunctionTreeNode node)
        {
            // Variable nodes are rebuilt first, then the band variables are resolved against the
            // camera's band names.
            _functionExpression.Prepare(workflow, node);
            return PrepareVariables(workflowInfo.CameraId, node, workflowInfo.BandNames);
        }

        public void Set(string expression)
        {
            _functionExpression.Set(expression);
        }

        protected internal override FunctionExpression CreateList(XmlNode node)
        {
            return _functionExpression = new FunctionExpression(node);
        }


        public FunctionExpression Expression => _functionExpression;

        public override void Copy(FunctionParameter parameter)
        {
            base.Copy(parameter);

            // After the base copy the field points at the first copied list, so it does not keep
            // the previous expression.
            _functionExpression = ExpressionLists[0];
        }
    }

    public class FunctionExpression : Expression<float>
    {
        private FloatMatrix _averageMatrix;
        private List<ISamplePolyNode> polyNodes = new List<ISamplePolyNode>();

        public FunctionExpression()
        {

        }

        public void Prepare(Entry.Workflows.RtWorkflow workflow, FunctionTreeNode node)
        {
            // Clearing makes a repeated Prepare rebuild the list instead of appending duplicates;
            // the order is category factors, property factors, then siblings.
            polyNodes.Clear();
            foreach (CategoryFactor factor in workflow.CategoryFactors)
            {
                polyNodes.Add(new FactorPolyNode(factor));
            }
            foreach (PropertyFactor factor in workflow.PropertyFactors)
            {
                polyNodes.Add(new FactorPolyNode(factor));
             }

            foreach (DescriptorTreeNode sibling in node.GetSiblingNodes(true))
            {
                // Only enabled descriptor siblings other than this node become variables, so an
                // expression cannot refer to its own result.
                if (sibling.Function.InfoType.Equals(AbstractBreezeFunctionInfo.FunctionType.Descriptor) && !ReferenceEquals(sibling, node) && sibling.Enabled)
                {
                    polyNodes.Add(new DescriptorPolyNode(sibling));
                }
            }

            // Dropping the cached matrix makes the next Evaluate with pretreatments allocate a
            // fresh one.
            _averageMatrix = null;
        }

        public FunctionExpression(XmlNode node)
            : base(node)
        {
        }

        protected internal override RtPolyNode [] IdArray()
        {
            List<ISamplePolyNode> idNodes = new List<ISamplePolyNode>();
            idNodes.AddRange(polyNodes);


            SpatialDescriptor.Unit[] spatialDescriptors = SpatialDescriptor.Unit.Values.ToArray();
            var res = new RtPolyNode[spatialDescriptors.Length + idNodes.Count];


            // Spatial units come first, upper-cased and starting as NaN, so their positions line
            // up with the positional fill of idList in Evaluate; the variable nodes follow.
            for (int i = 0; i < spatialDescriptors.Length; i++)
            {
                res[i] = new RtPolyNode(spatialDescriptors[i].Name.ToUpper(), Single.NaN);
            }

            for (int i = 0; i < idNodes.Count; i++)
            {
                // The cast holds for FactorPolyNode and DescriptorPolyNode, which both derive from
                // RtPolyNode.
                res[spatialDescriptors.Length + i] = (RtPolyNode) idNodes[i];
            }

            return res;
        }

        public override bool Inside(float v, int p)
        {
            return false;
        }


        public float Evaluate(Sample sample, IList<IRtModule> pretreatments)
        {
            var idList = Parser.IdList;

            var values = SpatialDescriptor.Unit.Values;
            // Only as many units as both lists hold are filled; MathF.Min returns a float, which
            // the loop index is compared against.
            var min = MathF.Min(values.Count, idList.Count);

            for (int i = 0; i < min; i++)
            {
                idList[i].Num = values[i].GetValue(sample.SpatialObject);
            }

            // Band variables are set only when the expression reads bands; if the sample has no
            // average profile they are left unchanged.
            if (BandList.Count > 0)
            {
                var a = sample.SamplePath.GetAverageProfile();
                if (a != null)
                {
                    if (pretreatments.Count > 0)
                    {
                        // The working matrix is reused across samples and reallocated only when
                        // the profile length changes.
                        if (_averageMatrix == null || _averageMatrix.Length != a.Length)
                        {
                            _averageMatrix = new FloatMatrix(a.Length);
                        }

                        float[] data = _averageMatrix.Data;
                        // The profile is copied so the pretreatments run on the matrix, not on the
                        // array from GetAverageProfile; each runs in list order on column 0, and
                        // the bands are read from the matrix data afterwards.
                        Array.Copy(a, data, a.Length);
                        foreach (IRtModule pretreatment in pretreatments)
                        {
                            pretreatment.Apply(_averageMatrix, 0);
                        }
                        foreach (BandNode bandNode in BandList)
                        {
                            bandNode.Node.Num = data[bandNode.Band];
                        }
                    }
                    else
                    {
                        foreach (BandNode bandNode in BandList)
                        {
                            bandNode.Node.Num = a[bandNode.Band];
                        }
                    }
                }
            }

            // Factor nodes take the sample's factor value and descriptor nodes take the sibling's
            // stored result.
            for (int i = 0; i < polyNodes.Count; i++)
            {
                polyNodes[i].SetValue(sample);
            }

            return Parser.Evaluate();
        }

        /// <summary>
        /// Must run for each block before the pixel Evaluate below, so descriptor nodes read that
        /// block's model frame.
        /// </summary>
        public void SetFrameStack(RtFrameStack frameStack, int block)
        {
            for (int i = 0; i < polyNodes.Count; i++)
            {
                polyNodes[i].SetFrameStack(frameStack, block);
            }
        }

        /// <summary>
        /// Per-pixel path: p is a column of the block matrix, with one row per band. Spatial-unit
        /// variables are not set here, and factor nodes keep the value they last held because their
        /// pixel SetValue does nothing.
        /// </summary>
        public float Evaluate(MathNet.Numerics.LinearAlgebra.Matrix<float> matrix, int p)
        {
            if (BandList.Count > 0)
            {
                foreach (BandNode bandNode in BandList)
                {
                    bandNode.Node.Num = matrix[bandNode.Band, p];
                }
            }

            for (int i = 0; i < polyNodes.Count; i++)
            {
                polyNodes[i].SetValue(p);
            }

            return Parser.Evaluate();
        }

        public override Expression<float> Clone(FunctionParameter parameter)
        {
            FunctionExpression f = (FunctionExpression) base.Clone(parameter);
            // The clone gets its own empty node list instead of sharing the original's; it stays
            // empty until Prepare is called on the clone.
            f.polyNodes = new List<ISamplePolyNode>();

            return f;
        }

        class FactorPolyNode : RtPolyNode, ISamplePolyNode
        {
            private readonly Factor factor;

            public FactorPolyNode(Factor factor)
                : base(factor.Name.VariableName(), Single.NaN)
            {
                this.factor = factor;
            }

            public void SetValue(Sample sample)
            {
                // A sample without a value for the factor yields NaN.
                Num = sample.SampleValues.GetValue(factor) ?? Single.NaN;
            }

            void ISamplePolyNode.SetFrameStack(RtFrameStack frameStack, int block)
            {

            }

            void ISamplePolyNode.SetValue(int p)
            { 
            }
        }

        class DescriptorPolyNode : RtPolyNode, ISamplePolyNode
        {
            private readonly DescriptorTreeNode node;
            private readonly Analyse analyse;
            
            private FloatMatrix resultFrame;
            private readonly int factorIndex;

            public DescriptorPolyNode(DescriptorTreeNode node) 
                : base(node.AliasOrNodeString.VariableName(), Single.NaN)
            {
                this.node = node;
                analyse = node.Analyse;
                Factor factor = node.Factor;
                // Without an analysis or a factor, factorIndex stays 0.
                if (analyse != null && factor != null)
                {
                    factorIndex = analyse.FactorHolder.GetFactorIndex(factor);
                }
            }

            public void SetValue(Sample sample)
            {
                // Reads the sibling's result for this sample by node id.
                Num = sample.DescriptorHolder[node.Id];
            }

            void ISamplePolyNode.SetFrameStack(RtFrameStack frameStack, int block)
            {
                // Reset first so that a block whose stack has no frame for the analysis does not
                // reuse the previous block's frame.
                resultFrame = null;
                if (analyse != null)
                {
                    RtModelFrame modelFrame = frameStack.ModelFrame(analyse);
                    if (modelFrame != null)
                    {
                        resultFrame = modelFrame.GetFloatMatrix(block);
                    }
                }
            }

            void ISamplePolyNode.SetValue(int p)
            {
                if (resultFrame != null)
                {
                    // Row factorIndex holds the sibling's factor; when no frame is bound the value
                    // is 0.
                    Num = resultFrame[factorIndex, p];
                }
                else
                {
                    Num = 0;
                }
            }
        }

        /// <summary>
        /// Lets Evaluate treat factor and descriptor nodes alike, for both per-sample and per-pixel
        /// evaluation.
        /// </summary>
        public interface ISamplePolyNode
        {
            void SetFrameStack(RtFrameStack frameStack, int block);
            void SetValue(Sample sample);
            void SetValue(int p);
        }
    }
}
