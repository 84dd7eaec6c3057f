/*
 * Segments an area by a relational expression over each pixel's model outputs, such as its
 * predicted class and property values, plus band values and area averages. Init prepares the
 * expression against the analysis and checks whether it has the bare form class == N. If it does,
 * Perform and PixelCountWithSampleInLine compare the first model-frame row to N directly instead
 * of running the parser. Perform first fills every AVG# node with its property's mean over the
 * base area, then marks matching pixels in a segmentation matrix and hands that matrix to
 * IdentifyAndAnalyseObjects. Clones made for other threads prepare their expression again from the
 * cached analysis and node.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Factors.Category;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Module;
using Jallavia.Breeze.Api.RealTime.Segmentation.Spatial;
using Jallavia.Breeze.Api.RealTime.Strategy;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Image;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.Polynomial;
using Jallavia.Breeze.Api.Util.Type;

namespace Jallavia.Breeze.Api.RealTime.Segmentation.Model
{
    public class ModelExpressionSegmentation : AbstractModelSegmentation
    {
        /// <summary>
        /// Kept from Init so that SetCachedAnalyse and CreateCloneForThreadSafety can prepare
        /// expressions against the same analysis and tree node.
        /// </summary>
        private Analyse _cachedAnalyse;
        private FunctionTreeNode _cachedNode;
        /// <summary>
        /// When set, a pixel matches when the truncated value of model row 0 equals
        /// _simpleExpressionValue; when clear, the full expression is evaluated.
        /// </summary>
        private bool _simpleExpression;
        private int _simpleExpressionValue;
        private HorizontalIntervalSegmentation _horizontalIntervalSegmentation;

        public ModelExpressionParameter Expression { get; }

        public ModelExpressionSegmentation(AbstractSegmentationInfo info) : base(info)
        {
            AddParameter(Expression = new ModelExpressionParameter());
            AddOutput("value");
        }

        public override void Init(RtWorkflow workflow, WorkflowInfo workflowInfo, FunctionTreeNode node, RtModuleHolder holder)
        {
            base.Init(workflow, workflowInfo, node, holder);
            // ModelExpression.Prepare runs before PrepareVariables so that PolyNodes and
            // ConstantNodes, which IdArray returns, are already filled; AvgNodes, cleared there,
            // is refilled through the PrepareVariable override.
            IncIdxArray = Expression.Prepare(workflowInfo.CameraId, _cachedAnalyse = holder.Analyse, _cachedNode = node, workflowInfo.BandNames).ToArray();
            // Must follow Prepare, which sets the GroupIndex that SimpleExpression checks.
            SetSimpleExpression(Expression.SimpleExpression());
            _horizontalIntervalSegmentation = SegmentationNode.ParentSegmentationNode(node)?.Function as HorizontalIntervalSegmentation;
        }

        public override SpatialObjectList Perform(RtFramesAndRefs framesAndRefs, ISpatialObject baseArea, string segmentationId)
        {
            RtFrameStackList frameStackList = framesAndRefs.Frames;

            foreach (RtPolyNode node in Expression.ModelExpression.AvgNodes)
            {
                // A node's variable carries the AVG# prefix before the property name, so
                // AVG#moisture gives moisture; that name is matched against the analysis property
                // factors ignoring spaces, and an unknown name throws.
                var propertyName = node.Variable.Substring("AVG#".Length);
                var propertyFactor = _cachedAnalyse.PropertyFactors.GetByNameRemoveSpace(propertyName) ?? throw new Exception("No such property for average: " + propertyName);
                // The factor's position in PropertyFactors is the row read from each pixel's
                // real-time frame.
                var index = _cachedAnalyse.PropertyFactors.IndexOf(propertyFactor);
                float sum = 0f;
                baseArea.ForEveryPixel((x, y) =>
                {
                    RtFrame frame = GetRealtimeFrame(frameStackList[y]);
                    sum += frame[index, x];
                });
                // Mean over the area: three pixels holding 2, 4 and 6 give 4. An area with no
                // pixels gives 0/0, which is NaN in float arithmetic.
                node.Num = sum / baseArea.PixelCount;
            }

            SegmentationMatrix segmentMatrix = GetOrCreate(segmentationId, frameStackList);
            // The fast path needs at least one frame, since it starts from the model frame of the
            // first frame stack.
            if (_simpleExpression && frameStackList.Count > 0)
            {
                var analyseUid = AnalyseUid;
                RtModelFrame curMf = frameStackList[0].ModelFrame(analyseUid);
                // The model frame is fetched again only when the row changes, so pixels in the
                // same row reuse it.
                int curMfRow = 0;
                var segmentationValue = _simpleExpressionValue;
                var segArray = segmentMatrix.Data;
                if (baseArea is SpatialRectangleObject spatialRectangleObject)
                {
                    RtRectangle rect = spatialRectangleObject.BoundingBox;
                    int rectEndRow = rect.Y + rect.Height;
                    int rectEndCol = rect.X + rect.Width;
                    for (int y = rect.Y; y < rectEndRow; y++)
                    {
                        if (y != curMfRow)
                        {
                            curMf = frameStackList[curMfRow = y].ModelFrame(analyseUid);
                        }
                        for (int x = rect.X; x < rectEndCol; x++)
                        {
                            // Segmentation matrix cells are offset by one row and one column from
                            // frame coordinates; each pixel in the rectangle gets 1 when its
                            // truncated class value equals N, and 0 otherwise.
                            segArray[y + 1][x + 1] = (int)curMf[0, x] == segmentationValue ? 1 : 0;
                        }
                    }
                }
                else
                {
                    // Any area that is not a rectangle is taken as a list of identified pixels; an
                    // area of another type throws InvalidCastException here.
                    var spatialModelObject = (RtIdentifiedObject)baseArea;
                    var pixels = spatialModelObject.PointList.Pixels;
                    var pixelCount = spatialModelObject.PixelCount;
                    for (int i = 0; i < pixelCount; i++)
                    {
                        RtPixelCube pixel = pixels[i];
                        // Consecutive pixels on one row share a model frame; the frame is fetched
                        // again whenever a pixel's row differs from the previous pixel's row.
                        if (pixel.Y != curMfRow)
                        {
                            curMf = frameStackList[curMfRow = pixel.Y].ModelFrame(analyseUid);
                        }
                        segArray[pixel.Y + 1][pixel.X + 1] = (int)curMf[0, pixel.X] == segmentationValue
                            ? 1 : 0;
                    }
                }
            }
            else
            {
                // Without a simple expression, or with no frames, marking goes through
                // MarkBaseArea.
                MarkBaseArea(segmentMatrix, baseArea, frameStackList);
            }
            return IdentifyAndAnalyseObjects(segmentMatrix);
        }

        #region optimized for analysis
        public void SetCachedAnalyse(Analyse cachedAnalyse)
        {
            _cachedAnalyse = cachedAnalyse;
        }

        /// <summary>
        /// Null switches the fast path off and leaves the stored value at 0.
        /// </summary>
        public void SetSimpleExpression(int? simpleExpression)
        {
            _simpleExpression = simpleExpression != null;
            _simpleExpressionValue = simpleExpression ?? default;
        }

        public override IRealtimeSampleDetectionSegmentation CreateCloneForThreadSafety(WorkflowInfo workflowInfo, FunctionTreeNode node)
        {
            // Running Prepare on the clone fills its expression's node lists from the cached
            // analysis and node; band names stay at their default of null.
            var clone = (ModelExpressionSegmentation)Clone();
            clone.Expression.Prepare(workflowInfo.CameraId, _cachedAnalyse, _cachedNode);
            clone._simpleExpressionValue = _simpleExpressionValue;
            return clone;
        }
        #endregion

        #region Parameter
        public class ModelExpressionSegmentationInfo : AbstractSegmentationInfo
        {
            public override AbstractBreezeFunction CreateFunction()
            {
                return new ModelExpressionSegmentation(this);
            }

            public override string Name => "ModelExpressionSegmentation";
        }

        public class ModelExpressionParameter : ExpressionParameter<ModelExpression, float>
        {
            /// <summary>
            /// Node type code for the = relation, compared against the root's Type.
            /// </summary>
            private const int EqualOperation = '=';
            private const int Constant = 6;

            internal ModelExpression ModelExpression;

            public ModelExpressionParameter() : base("expression", "id")
            {
                Add(ModelExpression = new ModelExpression());
            }

            /// <summary>
            /// Fills the model expression's node lists from the analysis first, then returns the
            /// list PrepareVariables yields, which Init stores in IncIdxArray.
            /// </summary>
            public List<int> Prepare(int cameraId, Analyse analyse, FunctionTreeNode node, BandNames bandNames = null)
            {
                ModelExpression.Prepare(analyse);
                return PrepareVariables(cameraId, node, bandNames);
            }

            public void Set(string expression)
            {
                ModelExpression.Set(expression);
            }

            protected internal override ModelExpression CreateList(System.Xml.XmlNode node)
            {
                return ModelExpression = new ModelExpression(node);
            }

            public override void Copy(FunctionParameter parameter)
            {
                base.Copy(parameter);
                // After copying, the field is pointed at the first copied expression list, so it
                // and ExpressionLists refer to the same expression.
                ModelExpression = ExpressionLists[0];
            }

            /// <summary>
            /// Returns N only when the root is a = node whose left leaf is the variable class, in
            /// any letter case, and whose right leaf is a constant. For example, class == 3 gives
            /// 3, and a right value of 2.9 truncates to 2. Anything else gives null and forces full
            /// evaluation.
            /// </summary>
            public int? SimpleExpression()
            {
                if (ModelExpression.GroupIndex != null) return null; // no support for grouping
                var root = ModelExpression.Root;
                //class == 1
                if (root.Type == EqualOperation && root.Left != null && root.Right != null)
                {
                    // class == 1
                    var l = root.Left;
                    if (!l.HasChildren() && l.Type == Constant && StringHelper.EqualsIgnoreCase(l.Variable, "class"))
                    {
                        // == 1
                        var r = root.Right;
                        if (!r.HasChildren() && r.Type == Constant) return (int)r.Num;
                    }
                }
                return null;
            }
        }

        public class ModelExpression : Expression<float>
        {
            /// <summary>
            /// Set when a category factor is grouped; it maps a raw class index from model row 0 to
            /// its grouped index, and with several grouped factors the last one wins.
            /// </summary>
            internal int[] GroupIndex;

            #region optimized for analysis
            internal List<RtPolyNode> PolyNodes = new List<RtPolyNode>();
            internal List<RtPolyNode> ConstantNodes = new List<RtPolyNode>();
            internal List<RtPolyNode> AvgNodes = new List<RtPolyNode>();

            /// <summary>
            /// Rebuilds the node lists: one CLASS node per category factor, one constant per class
            /// valued with its class index, then one node per property factor. PolyNodes must
            /// follow the same order as the model frame rows, since Evaluate assigns row i to
            /// PolyNodes[i].
            /// </summary>
            public void Prepare(Analyse analyse)
            {
                PolyNodes.Clear();
                ConstantNodes.Clear();
                AvgNodes.Clear();
                GroupIndex = null;
                foreach (var factor in analyse.CategoryFactors)
                {
                    PolyNodes.Add(new RtPolyNode("CLASS"));

                    var classFactor = factor.ToGroupedClasses();
                    if (classFactor.IsGrouped)
                    {
                        GroupIndex = classFactor.RemoveDuplicates();
                    }
                    foreach (var cls in classFactor.AllClasses())
                    {
                        // Each class becomes a named constant holding its class index, so an
                        // expression can name a class instead of its number; the no-class entry is
                        // named NONE.
                        ConstantNodes.Add(new RtPolyNode(GetClassName(cls)) { Num = classFactor.GetClassIndex(cls) });
                    }
                }

                foreach (var factor in analyse.PropertyFactors)
                {
                    PolyNodes.Add(new RtPolyNode(StringHelper.VariableName(factor.Name)));
                }
            }
            
            private static string GetClassName(CatClass catClass)
            {
                return catClass.NoClass ? "NONE" : StringHelper.VariableName(catClass.Name);
            }

            protected internal override void PrepareVariable(FunctionTreeNode node, RtPolyNode idNode)
            {
                // Only AVG# variables are recorded here; Perform overwrites their values with area
                // means before the expression is evaluated.
                if (idNode.Variable.StartsWith("AVG#"))
                {
                    AvgNodes.Add(idNode);
                }
            }
            #endregion 

            public ModelExpression()
            {
            }

            public ModelExpression(System.Xml.XmlNode node) : base(node)
            {
            }

            /// <summary>
            /// Poly nodes come before constants in the returned array.
            /// </summary>
            protected internal override RtPolyNode[] IdArray()
            {
                var list = new List<RtPolyNode>();
                list.AddRange(PolyNodes);
                list.AddRange(ConstantNodes);
                return list.ToArray();
            }

            public override bool Inside(float v, int p)
            {
                return false;
            }

            /// <summary>
            /// Loads band values from rf and model values from mf into the parser's nodes for pixel
            /// p, then evaluates the relation. If mf has more rows than PolyNodes has entries, the
            /// list index throws.
            /// </summary>
            public bool Evaluate(RtFrame rf, RtFrame mf, int p)
            {
                foreach (BandNode bandNode in BandList)
                {
                    bandNode.Node.Num = rf.GetActualFrameValue(new WavelengthIndex(bandNode.Band), new PixelIndex(p));
                }
                for (int i = 0; i < mf.Rows.Value; i++)
                {
                    PolyNodes[i].Num = mf[i, p];
                }
                if (GroupIndex != null)
                {
                    // With grouping, the value of the first model row is replaced by its grouped
                    // index: if GroupIndex maps 4 to 1, a pixel of class 4 is evaluated as class
                    // 1.
                    PolyNodes[0].Num = GroupIndex[(int)mf[0, p]];
                }
                return Parser.EvaluateRelation();
            }        

            public override Expression<float> Clone(FunctionParameter parameter)
            {
                var clone = (ModelExpression)base.Clone(parameter);
                // Fresh lists keep the clone from sharing node lists with its source; they stay
                // empty until Prepare runs on the clone.
                clone.PolyNodes = new List<RtPolyNode>();
                clone.ConstantNodes = new List<RtPolyNode>();
                clone.AvgNodes = new List<RtPolyNode>();
                return clone;
            }
        }
        #endregion

        protected sealed override void PixelCountWithSampleInLine(RtFrameStack frameStack, RtFrame frame, SampleInLine line)
        {
            // Uses the same test as the fast path in Perform: the truncated value of model row 0
            // against N.
            if (_simpleExpression)
            {
                for (int i = 0; i < frame.Columns.Value; i++)
                {
                    line[i] = ((int)frame[0, i]) == _simpleExpressionValue;
                }
            }
            else
            {
                base.PixelCountWithSampleInLine(frameStack, frame, line);
            }
        }

        public override bool SupportSegmentationList()
        {
            // Returns false when the polynomial text contains an AVG( call; AVG values are filled
            // only in Perform, from a whole base area.
            return !Expression.ModelExpression.Parser.Polynom.Contains("AVG(");
        }
        public sealed override bool GetSegmentationValue(RtFrameStack frameStack, RtFrame mf, int i)
        {
            return Expression.ModelExpression.Evaluate(frameStack.ReferenceOrRawFrame, mf, i);
        }

        /// <summary>
        /// A new list is built on each read.
        /// </summary>
        public override IList<Analyse.ModelType> ModelTypes => new List<Analyse.ModelType> {
            Analyse.ModelType.Quantification, 
            Analyse.ModelType.Classification
        };
    }
}
