/*
 * Holds the per-class rule expressions of a category factor and uses them to assign a class index
 * to a sample. Configure binds the factor, its weights and the model node, and aligns the
 * expression list with the factor's leaf classes, keeping added classes that belong to no factor.
 * GetCatClassIndex tries the expressions in list order and takes the first that matches. If none
 * does, it falls back to a stored value. The expressions share one segmentation matrix from
 * GetOrCreate for their pixel-based measures.
 */
using Jallavia.Breeze.Api.Entry.Factors.Category;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Descriptor.Summary;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Segmentation;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Image;
using Jallavia.Breeze.Api.Util.Polynomial;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Spatial.expression
{
    public class CategoryExpressionParameter : ExpressionParameter<CatClassExpression, Sample>
    {
        private readonly TransformationParameter _transformationParameter;
        private readonly IdParameter _idParameter;
        private CategoryFactor _factor;
        private float[] _weights;
        private SegmentationMatrix _segmentationMatrix;

        public CategoryExpressionParameter(TransformationParameter transformationParameter, IdParameter idParameter=null) : base("expression", "id")
        {
            _transformationParameter = transformationParameter;
            _idParameter = idParameter;
        }

        public IList<IRtModule> Modules => _transformationParameter.Modules(1);

        public int GetCatClassIndex(Sample sample, RtModelFrame[] modelFrames=null)
        {
            // List order sets priority: the first expression whose relation holds decides the
            // class, and expressions without a parsed root are skipped.
            foreach (CatClassExpression expression in ExpressionLists)
            {
                if (expression.Root == null)
                {
                    continue;
                }

                expression.ModelFrames = modelFrames;
                if (expression.Inside(sample, 0))
                {
                    return expression.Index(_factor);
                }
            }

            // With an id parameter the fallback is that descriptor's value; otherwise it is the
            // sample's own value for the factor.
            return _idParameter != null ? (int)sample.DescriptorHolder[_idParameter.Id] : (int)sample.SampleValues.GetValue(_factor).GetValueOrDefault();
        }

        public void Configure(CategoryFactor factor, DescriptorTreeNode modelNode=null, float[] weights=null)
        {
            _factor = factor;
            _weights = weights;
            // A null factor still clears the stored factor and weights, but leaves the expressions
            // untouched.
            if (factor == null)
            {
                return;
            }

            List<CatClassExpression> toRemove = new();
            foreach (CatClassExpression expression in ExpressionLists)
            {
                expression.Factor = _factor;
                expression.ModelNode = modelNode;
                expression.Parameter = this;
                // Expressions without a class or bound to a factor class start marked for removal;
                // added classes, whose Factor is null, survive.
                if (expression.CatClass == null || expression.CatClass.Factor != null)
                {
                    toRemove.Add(expression);
                }
            }

            // Each non-no-class leaf either rebinds its existing expression by name, unmarking it,
            // or gets a new expression, so leaves that have been dropped from the factor lose
            // their expressions.
            foreach (CatClass catClass in factor.Leafs())
            {
                if (catClass.NoClass)
                {
                    continue;
                }

                CatClassExpression catExpression = Get(catClass);
                if (catExpression != null)
                {
                    catExpression.CatClass = catClass;
                    toRemove.Remove(catExpression);
                }
                else
                {
                    Add(new CatClassExpression(catClass, this));
                }
            }

            ExpressionLists.RemoveAll(toRemove.Contains);
        }

        public CategoryFactor Factor => _factor;

        public float[] Weights => _weights;

        /// <summary>
        /// Gathers the added classes into a new "Extra" factor carrying the given factor's ids and
        /// grouping support; returns null when no added class exists.
        /// </summary>
        public CategoryFactor GetExtraClasses(CategoryFactor factor)
        {
            if (factor == null)
            {
                return null;
            }

            CategoryFactor addedFactor = null;
            foreach (CatClassExpression expression in ExpressionLists)
            {
                CatClass catClass = expression.CatClass;
                if (catClass is { Factor: null })
                {
                    if (addedFactor == null)
                    {
                        addedFactor = new CategoryFactor("Extra", false, factor.Uid)
                        {
                            OrigUid = factor.OrigUid,
                            SupportGroupings = factor.SupportGroupings
                        };
                    }

                    addedFactor.AddClass(catClass);
                }
            }

            return addedFactor;
        }

        /// <summary>
        /// Reflects the lists from the last preparation of each expression.
        /// </summary>
        public List<RtPolyNode> GetVariables()
        {
            List<RtPolyNode> list = new();
            foreach (CatClassExpression expression in ExpressionLists)
            {
                list.AddRange(expression.Variables);
            }

            return list;
        }

        public List<SpatialDescriptor.Unit> GetUnits()
        {
            List<SpatialDescriptor.Unit> list = new();
            foreach (CatClassExpression expression in ExpressionLists)
            {
                list.AddRange(expression.Units);
            }

            return list;
        }

        public CatClassExpression Get(CatClass catClass)
        {
            // The name comparison is case-sensitive, and the first match wins if names repeat.
            return ExpressionLists.FirstOrDefault(expression => expression.Id.Equals(catClass.Name));
        }

        protected internal override CatClassExpression CreateList(XmlNode node)
        {
            return new CatClassExpression(node);
        }

        /// <summary>
        /// One matrix is reused across calls and resized to each area; the camera id only matters
        /// when the matrix is first created.
        /// </summary>
        public SegmentationMatrix GetOrCreate(int cameraId, ISpatialObject spatialObject)
        {
            if (_segmentationMatrix != null)
            {
                _segmentationMatrix.Resize(spatialObject.Height, spatialObject.Width);
            }
            else
            {
                // The padding of 2 is what lets CalculateWire use kernels up to size 5.
                _segmentationMatrix = new SegmentationMatrix(cameraId, UniqueUid.UniqueId, spatialObject.Height, spatialObject.Width, 2);
            }

            return _segmentationMatrix;
        }
    }
}
