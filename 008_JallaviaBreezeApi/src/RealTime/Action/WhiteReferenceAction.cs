/*
 * When a sample satisfies an optional expression over descriptor values, the action looks at the
 * camera frames covered by the sample's bounding box. It keeps each frame where more than half the
 * pixels in the middle wavelength row are above a percentage of the camera's maximum signal. If at
 * least two frames qualify, it takes a new white reference from them. After a reference is taken,
 * further matches are ignored for five seconds. The nested parser gets its expression in Init and
 * is evaluated on each Perform.
 */
using System;
using System.Collections.Generic;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Image;
using Jallavia.Breeze.Api.Util.Polynomial;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Breeze.Api.Util.References;
using Jallavia.Hardware.Device.Util;


namespace Jallavia.Breeze.Api.RealTime.Action
{
	public partial class WhiteReferenceAction : AbstractActionFunction
	{
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
		private readonly ExpressionParser expressionParser = new ExpressionParser();
		private readonly TextParameter expressionParameter;
		private readonly NumberParameter percentParameter;
		public WhiteReferenceAction(AbstractBreezeFunctionInfo info) : base( info )
		{
			// An empty expression leaves the parser null, so every sample is treated as a match.
			AddParameter( expressionParameter = new TextParameter( "expression", "" ) );
			AddParameter( percentParameter = new NumberParameter( "percent", 0 ) );
		}
        private DateTimeOffset _timeStamp;
		public override void Init(RtWorkflow workflow, WorkflowInfo workflowInfo, FunctionTreeNode node,
			RtModuleHolder holder)
		{
			base.Init( workflow, workflowInfo, node, holder );
			// Variables are built from the descriptor nodes among the parent's children.
			expressionParser.Init(node.Parent, expressionParameter.ValueStr );
		}
		public override void Perform(FunctionTreeNode node, Sample sample, RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject)
		{
			if (expressionParser.Evaluate(sample))
			{
                // _timeStamp starts at its default value, so the first match always passes. After
                // that, matches within five seconds of the last reference's date return early.
                if ((DateTimeOffset.Now - _timeStamp).TotalSeconds < 5)
                {
                    return;
                }

				var cam = framesAndRefs.Camera;
				float maxSignal = cam.MaxSignal;
				Logger.Info("Possible white reference found");
				
				// Example: percent 80 with MaxSignal 4095 gives a threshold of 3276.
				var wLevel = (float)percentParameter.GetValue() / 100f * maxSignal;
				var list = FramesWithReference(framesAndRefs.Frames, sample.SpatialObject, wLevel );
				int frameCount = list.Count;
				// With fewer than two qualifying frames, only a log message is written.
				if (frameCount >= 2 )
				{
					var whiteRefData = framesAndRefs.ReferenceHandler.TakeWhiteReference(
						BreezeProgressImpl.CreateEmpty(),
						cam, 
						ReferenceHandler.ReferenceAction.Take,
						new CachedRawFile( list, null ) );
					_timeStamp = whiteRefData.Date();
					Logger.Info("White referene has been updated");
					return;
				}

				string msg = $"Not enough frames over 50% av max signal ({maxSignal})";
				Logger.Info(msg);
			}
		}
        private static List<RawFrame> FramesWithReference(RtFrameStackList frameStacks, ISpatialObject spatialObject, float whiteLevel)
		{
			RtRectangle bounds = spatialObject.BoundingBox;
			int start = bounds.Y;
			int end = start + bounds.Height;
			var list = new List<RawFrame>();
			// Each row from Y to Y+Height-1 selects one frame stack by index.
			for ( int r = start; r < end; r++ )
			{
				RawFrame frame = frameStacks[r].CameraFrame;
                // Only the middle wavelength row is tested, for example index 112 of 224 rows.
                int sampleWave = frame.Rows.Value / 2;
				var ncols = frame.Columns.Value;
				int samples = 0;
				for ( int c = 0; c < ncols; c++ )
				{
					if ( frame[(WavelengthIndex)sampleWave, (PixelIndex)c] > whiteLevel  )
					{
						samples++;
					}
				}
				// Strictly more than half is needed, so 640 columns require at least 321 pixels
				// above the threshold.
				if ( (double)samples/ncols > 0.5 )
				{
					list.Add( frame );
				}
			}
			return list;
		}
		private class ExpressionParser
		{
			private RtPolynomialParser parser;
            /// <summary>
            /// Holds only the descriptor variables, which are refreshed per sample. Class constants
            /// are not included here.
            /// </summary>
            private readonly List<PolyDescriptorNode> list = new List<PolyDescriptorNode>();
			public void Init(FunctionTreeNode node, string expression)
			{
				if ( expression.Length == 0 )
				{
					parser = null;
					return;
				}
				var dataNodes = new List<RtPolyNode>();
				foreach (FunctionTreeNode child in node.ChildList)
				{
					if (child is DescriptorTreeNode descriptorNode)
					{
						var polyNode = new PolyDescriptorNode(descriptorNode);
                        list.Add(polyNode);
						dataNodes.Add(polyNode);
						var analyse = child.Analyse;
						// For classification descriptors, each class is added as a named constant
						// holding its value index, so the expression can compare a descriptor
						// against a class name.
						if ( analyse is {Method.IsClassification: true} )
						{
							foreach (var cat in analyse.CategoryFactor.Classes)
							{
								dataNodes.Add( new RtPolyNode( StringHelper.VariableName(cat.Name), cat.ValueIdx ) );
							}
						}
					}
				}
				parser = new RtPolynomialParser(expression, dataNodes.ToArray());
			}
			public bool Evaluate(Sample sample)
			{
				if (parser == null)
				{
					return true;
				}

				// Copies the current sample's descriptor values into the variables before the
				// relation is evaluated.
				foreach (var pNode in list)
				{
					pNode.Num = sample.DescriptorHolder[pNode.node.Id];
				}

				return parser.EvaluateRelation();
			}
		}
		public class WhiteReferenceActionInfo : AbstractActionInfo
        {
			public override string Name => "WhiteReferenceAction";
			/// <summary>
			/// Creates a new action instance tied to this info object.
			/// </summary>
			public override AbstractBreezeFunction CreateFunction()
			{
				return new WhiteReferenceAction(this);
			}
        }
        public partial class PolyDescriptorNode : RtPolyNode
        {
	        public DescriptorTreeNode node;

	        /// <summary>
	        /// A variable named after the descriptor node; its value is copied from the sample before
	        /// each evaluation.
	        /// </summary>
	        public PolyDescriptorNode(DescriptorTreeNode node) : base(StringHelper.VariableName(node.AliasOrNodeString))
	        {
		        this.node = node;
	        }
        }
	}
}
