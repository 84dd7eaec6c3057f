/*
 * Decides per pixel whether a frame column belongs to a sample, either by reading a model frame
 * filled by a classification module holder or by evaluating a spatial expression against the
 * pixel's band values. Preparation binds band nodes and MINVALUE, MAXVALUE or AVERAGEVALUE nodes
 * to the expression tree. Evaluation writes each pixel's values into those nodes, recomputes every
 * aggregate over all rows of the column, and then runs either a prebuilt single comparison or the
 * full parser. CreateCloneForThreadSafety returns a clone whose expression is prepared again for
 * its own use.
 */
using System.Collections.Generic;
using System.Xml;
using MathNet.Numerics.LinearAlgebra;
using Jallavia.Breeze.Api.Entry;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Factors;
using Jallavia.Breeze.Api.Entry.Factors.Category;
using Jallavia.Breeze.Api.Entry.Tree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Holder;
using Jallavia.Breeze.Api.RealTime.Holder.Method;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Image;
using Jallavia.Breeze.Api.Util.Polynomial;
using Jallavia.Breeze.Api.Util.Type;

namespace Jallavia.Breeze.Api.RealTime.Segmentation.Spatial;

public class IntensitySegmentation : AbstractHolderSegmentation, TransformationParameter.ITransformationParameter
{
	public class IntensitySegmentationInfo : AbstractSegmentationInfo
	{
		public override AbstractBreezeFunction CreateFunction()
		{
			return new IntensitySegmentation(this);
		}

		public override string Name => "IntensitySegmentation";
	}

	/// <summary>
	/// Keeps the public field pointing at the expression that Set, Prepare and the segmentation's
	/// Inside calls all act on.
	/// </summary>
	public class IntensityExpressionParameter : ExpressionParameter<SpatialExpression, RtFrame>
	{
		public SpatialExpression SpatialExpression;

		public IntensityExpressionParameter()
			: base("expression", "id")
		{
			Add(SpatialExpression = new SpatialExpression());
		}

		public void Set(string expression)
		{
			SpatialExpression.Set(expression);
		}

		/// <summary>
		/// The base copy replaces the expression lists, so the field is rebound to the first list
		/// entry; without this it would still refer to the old object.
		/// </summary>
		public override void Copy(FunctionParameter parameter)
		{
			base.Copy(parameter);
			SpatialExpression = ExpressionLists[0];
		}

		/// <summary>
		/// Parsing from XML also rebinds the field, so the most recently created list is the one
		/// evaluated.
		/// </summary>
		protected internal override SpatialExpression CreateList(XmlNode node)
		{
			return SpatialExpression = new SpatialExpression(node);
		}

		public List<int> Prepare(WorkflowInfo workflowInfo, FunctionTreeNode node)
		{
			return PrepareVariables(workflowInfo.CameraId, node, workflowInfo.BandNames);
		}

		public SpatialExpression Expression => SpatialExpression;
	}

	public class SpatialExpression : Expression<RtFrame>
	{
		private ISimpleExpression? _simpleExpression;

		/// <summary>
		/// Filled by PrepareVariable, one entry for each variable node reported with a recognised
		/// name.
		/// </summary>
		private List<VariableNode> _variableNodes = [];

		public SpatialExpression()
		{
		}

		public SpatialExpression(XmlNode node)
			: base(node)
		{
		}

		/// <summary>
		/// The clone gets an empty list of its own, so clearing and refilling it in
		/// PrepareVariables never touches the original's entries.
		/// </summary>
		public override Expression<RtFrame> Clone(FunctionParameter parameter)
		{
			SpatialExpression spatialExpression = (SpatialExpression)base.Clone(parameter);
			spatialExpression._variableNodes = new List<VariableNode>();
			return spatialExpression;
		}

		/// <summary>
		/// Clearing first stops a second preparation from adding duplicate aggregate nodes. The
		/// shortcut is rebuilt afterwards because it depends on the tree just prepared.
		/// </summary>
		public override void PrepareVariables(int cameraId, FunctionTreeNode node, BandNames bandNames, List<int> usedBandList, bool supportEmpty = false)
		{
			_variableNodes.Clear();
			base.PrepareVariables(cameraId, node, bandNames, usedBandList, supportEmpty);
			_simpleExpression = CreateSimpleExpression();
		}

		/// <summary>
		/// Names other than these three add nothing here.
		/// </summary>
		protected internal override void PrepareVariable(FunctionTreeNode node, RtPolyNode idNode)
		{
			switch (idNode.Variable)
			{
				case "MINVALUE":
					_variableNodes.Add(new VariableNodeMin(idNode));
					break;
				case "MAXVALUE":
					_variableNodes.Add(new VariableNodeMax(idNode));
					break;
				case "AVERAGEVALUE":
					_variableNodes.Add(new VariableNodeAverage(idNode));
					break;
			}
		}

		/// <summary>
		/// Evaluates expression.
		/// </summary>
		public float Evaluate(Matrix<float> matrix, int i)
		{
			// Column i holds one pixel with one row per band. Band nodes get the pixel's own
			// value, then every aggregate is rebuilt from all rows of that column before the
			// comparison runs.
			foreach (BandNode bandNode in BandList)
			{
				bandNode.Node.Num = matrix[bandNode.Band, i];
			}
			foreach (VariableNode variableNode in _variableNodes)
			{
				variableNode.Init();
				for (int j = 0; j < matrix.RowCount; j++)
				{
					variableNode.Add(matrix[j, i]);
				}
				variableNode.Finish(matrix.RowCount);
			}
			// Returns 1 for a true relation and 0 otherwise; for example, MAXVALUE > 100 on a
			// column whose largest value is 150 gives 1.
			return (_simpleExpression != null) ? (_simpleExpression.Perform() ? 1 : 0) : (Parser.EvaluateRelation() ? 1 : 0);
		}

		/// <summary>
		/// Same steps as Evaluate, but reads the frame's actual values and returns the bool
		/// directly.
		/// </summary>
		public override bool Inside(RtFrame mf, int i)
		{
			foreach (BandNode bandNode in BandList)
			{
				bandNode.Node.Num = mf.GetActualFrameValue(new WavelengthIndex(bandNode.Band), new PixelIndex(i));
			}
			foreach (VariableNode variableNode in _variableNodes)
			{
				variableNode.Init();
				for (int j = 0; j < mf.Rows.Value; j++)
				{
					variableNode.Add(mf.GetActualFrameValue(new WavelengthIndex(j), new PixelIndex(i)));
				}
				variableNode.Finish(mf.Rows.Value);
			}
			return (_simpleExpression != null) ? _simpleExpression.Perform() : Parser.EvaluateRelation();
		}

		/// <summary>
		/// Turns a root whose children are two leaves, the left of type 6 and the right of type 3,
		/// into a direct comparison of the left node's value with the right node's number. Any
		/// other shape returns null, so the parser evaluates the full tree.
		/// </summary>
		private ISimpleExpression? CreateSimpleExpression()
		{
			if ((Root.Left != null) && (Root.Right != null))
			{
				RtPolyNode left = Root.Left;
				RtPolyNode right = Root.Right;
				if (!left.HasChildren() && left.Type == 6 && !right.HasChildren() && right.Type == 3)
				{
					switch (Root.Type)
					{
						// Type 60 maps to less-than, 62 to greater-than and 61 to equality; other
						// root types fall through to null.
						case 60:
							return new SimpleLessVariableExpression(left, right.Num);
						case 62:
							return new SimpleGreaterVariableExpression(left, right.Num);
						case 61:
							return new SimpleEqualVariableExpression(left, right.Num);
					}
				}
			}
			return null;
		}
	}

	private readonly TransformationParameter _transformationParameter;

	private readonly AnalyseParameter _analyseParameter;

	/// <summary>
	/// Reading this has a side effect while the parameter holds "id": it builds a classification
	/// analyse with Background and Sample classes and one Base model, registers it in the master
	/// cache and stores its uid. Later reads then return that stored analyse.
	/// </summary>
	public override Analyse? Analyse
	{
		get
		{
			if (_analyseParameter.ValueStr.Equals("id"))
			{
				Analyse analyse = new Analyse("", UniqueUid.UniqueId, Analyse.ModelMethod.ClassificationExpression, null);
				CategoryFactor categoryFactor = new CategoryFactor("Type", false, null);
				categoryFactor.AddClass("Background").Color = "#000000";
				categoryFactor.AddClass("Sample").Color = "#808080";
				analyse.ModelParameters = new RtModelParameters();
				RtModelParameters.RtModel model = new RtModelParameters.RtModel("Base");
				analyse.ModelParameters.AddModel(model);
				analyse.CategoryFactors.Add(categoryFactor);
				MasterCache.Instance.AnalyseList.Add(analyse, 0);
				_analyseParameter.ValueStr = analyse.Uid;
				return analyse;
			}
			return _analyseParameter.Analyse;
		}
	}

	public IntensityExpressionParameter Expression { get; }

	public IntensitySegmentation(AbstractSegmentationInfo info)
		: base(info, 50)
	{
		AddParameter(_transformationParameter = new TransformationParameter());
		AddParameter(Expression = new IntensityExpressionParameter());
		AddParameter(_analyseParameter = new AnalyseParameter("analyse", [Analyse.ModelType.Classification]));
		AddOutput("value");
	}

	public override void Init(RtWorkflow workflow, WorkflowInfo workflowInfo, FunctionTreeNode node, RtModuleHolder holder)
	{
		base.Init(workflow, workflowInfo, node, holder);
		InitExpression(workflowInfo, node);
		// The holder must be an RtExpressionClassificationModuleHolder, or the cast throws; it is
		// handed the prepared expression's GetExpression.
		if (holder != null)
		{
			((RtExpressionClassificationModuleHolder)holder).Init(Expression.Expression.GetExpression, workflowInfo, node);
		}
	}

	private void InitExpression(WorkflowInfo workflowInfo, FunctionTreeNode node)
	{
		// IncIdxArray becomes the band indices the prepared expression reads.
		IncIdxArray = Expression.PrepareVariables(workflowInfo.CameraId, node, workflowInfo.BandNames).ToArray();
	}

	/// <summary>
	/// InitExpression prepares the clone's expression for this workflow and node, giving it its own
	/// aggregate nodes.
	/// </summary>
	public override IRealtimeSampleDetectionSegmentation CreateCloneForThreadSafety(WorkflowInfo workflowInfo, FunctionTreeNode node)
	{
		IntensitySegmentation intensitySegmentation = (IntensitySegmentation)Clone();
		intensitySegmentation.InitExpression(workflowInfo, node);
		return intensitySegmentation;
	}

	public override void AddObjectModes(FunctionTreeNode node, ISet<ObjectMode> modes)
	{
		modes.Add(ObjectMode.Averages);
	}


	/// <summary>
	/// The index is ignored. Reading Analyse here may create and register the default analyse.
	/// </summary>
	public override Factor? Factor(int index)
	{
		return Analyse?.CategoryFactor;
	}

	public sealed override RtFrame? GetRealtimeFrame(RtFrameStack frameStack)
	{
		if (Holder != null)
		{
			// The model frame is looked up by the analyse uid stored in the parameter.
			return frameStack.ModelFrame(_analyseParameter.ValueStr, false);
		}
		return frameStack.ReferenceOrRawFrame;
	}

	public IList<IRtModule> Modules(int blocks)
	{
		return _transformationParameter.Modules(blocks);
	}

	public sealed override bool GetSegmentationValue(RtFrameStack frameStack, RtFrame mf, int i)
	{
		if (Holder != null)
		{
		    // The first band is truncated toward zero before the test, so 0.7 counts as background
		    // and 1.2 as sample.
		    return (int)mf[new WavelengthIndex(0), new PixelIndex(i)] > 0;
		}
		return Expression.SpatialExpression.Inside(mf, i);
	}

	private interface ISimpleExpression
	{
		bool Perform();
	}

	public record SimpleLessVariableExpression(RtPolyNode Variable, float Num) : ISimpleExpression
	{
		public bool Perform()
		{
			return Variable.Num < Num;
		}
	}

	public record SimpleGreaterVariableExpression(RtPolyNode Variable, float Num) : ISimpleExpression
	{
		public bool Perform()
		{
			return Variable.Num > Num;
		}
	}

	public record SimpleEqualVariableExpression(RtPolyNode Variable, float Num) : ISimpleExpression
	{
		public bool Perform()
		{
			return Variable.Num == Num;
		}
	}

	/// <summary>
	/// Each aggregate writes its running result straight into the tree node the expression reads;
	/// callers run Init, then Add for every row, then Finish with the row count.
	/// </summary>
	private abstract record VariableNode(RtPolyNode Node)
	{
		public abstract void Init();

		public abstract void Add(float v);

		public virtual void Finish(int number)
		{
		}
	}

	private record VariableNodeMin(RtPolyNode Node) : VariableNode(Node)
	{
		public override void Init()
		{
			// The first smaller value replaces this start value; a column whose values are all at
			// or above it keeps it.
			Node.Num = 2147483648f;
		}

		public override void Add(float v)
		{
			Node.Num = System.Math.Min(Node.Num, v);
		}
	}

	private record VariableNodeMax(RtPolyNode Node) : VariableNode(Node)
	{
		public override void Init()
		{
			// Starting at 0 means a column of only negative values yields 0, not its largest
			// value.
			Node.Num = 0f;
		}

		public override void Add(float v)
		{
			Node.Num = System.Math.Max(Node.Num, v);
		}
	}

	private record VariableNodeAverage(RtPolyNode Node) : VariableNode(Node)
	{
		public override void Init()
		{
			Node.Num = 0f;
		}

		public override void Add(float v)
		{
			Node.Num += v;
		}

		/// <summary>
		/// Divides the sum by the row count; for example, 2, 4 and 9 give 15 / 3 = 5. A count of 0
		/// gives NaN.
		/// </summary>
		public override void Finish(int number)
		{
			Node.Num /= number;
		}
	}
}
