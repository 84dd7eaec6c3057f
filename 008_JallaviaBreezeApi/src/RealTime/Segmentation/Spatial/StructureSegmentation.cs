/*
 * Segments a frame stack by local intensity change in one band: values of the base area go into a
 * matrix, are median-smoothed, differentiated and thresholded, then copied into a segmentation
 * matrix for object identification by the base class. Init must run before Perform, since it
 * caches the camera id and parameters.
 */
using System;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Segmentation.Spatial {

	public class StructureSegmentation : AbstractHolderSegmentation {
		private int _cameraId;

		private int bandParameter;
		private int kernelParameter;
		private int derivateParameter;
		private double thresholdParameter;

		public StructureSegmentation(AbstractSegmentationInfo info) : base(info, 50) {
			AddParameter(new NumberParameter("band", 1));
			AddParameter(new NumberParameter("mediankernel", 5));
			AddParameter(new NumberParameter("derivatekernel", 7));
			AddParameter(new NumberParameter("threshold", 0.03));
			AddOutput("value");
		}

		public override RtFrame GetRealtimeFrame(RtFrameStack frameStack) {
			return frameStack.ReferenceOrRawFrame;
		}

		public override void Init(RtWorkflow rtWorkflow, WorkflowInfo workflowInfo, FunctionTreeNode node, RtModuleHolder holder) {
			base.Init(rtWorkflow, workflowInfo, node, holder);
			_cameraId = workflowInfo.CameraId;
			// The band parameter is 1-based and becomes a 0-based index clamped at zero, so 3
			// gives 2 and 0 or 1 give 0.
			bandParameter = Math.Max(0, GetParameterByName("band").ValueInt - 1);
			kernelParameter = GetParameterByName("mediankernel").ValueInt;
			derivateParameter = GetParameterByName("derivatekernel").ValueInt;
			thresholdParameter = ((NumberParameter)GetParameterByName("threshold")).GetValue();
		}

		public override SpatialObjectList Perform(RtFramesAndRefs framesAndRefs, ISpatialObject baseArea, string segmentationId) {
			RtMatrixFloat peakMatrix = CreateMatrixFromBand(framesAndRefs.Frames, baseArea, bandParameter);
			// b shares the size and mask of peakMatrix and the steps alternate between them:
			// median into b, derivative back into peakMatrix, threshold into b, so b holds the
			// result.
			RtMatrixFloat b = new RtMatrixFloat(peakMatrix.N, peakMatrix.K, peakMatrix.Mask);
			RtImageProcessHelper.ProcessImageMedianKernel(peakMatrix, b, kernelParameter);
			RtImageProcessHelper.ProcessImageDerivateKernel(b, peakMatrix, derivateParameter);
			RtImageProcessHelper.ProcessThreshold(peakMatrix, b, thresholdParameter);
			RtImageProcessHelper.FillMatrix(b, 1);

			SegmentationMatrix matrix = new SegmentationMatrix(_cameraId, segmentationId, b.N, b.K, 1);
			int[][] data = matrix.Data;
			// Cells are truncated to int and written one row and one column in, leaving row 0 and
			// column 0 unwritten by this copy.
			for (int i = 0; i < b.N; i++) {
				for (int j = 0; j < b.K; j++) {
					data[i + 1][j + 1] = (int)b[i, j];
				}
			}

			return IdentifyAndAnalyseObjects(matrix);
		}

		private RtMatrixFloat CreateMatrixFromBand(RtFrameStackList frameStackList, ISpatialObject baseArea, int band) {
			RtMatrixFloat matrix = new RtMatrixFloat(frameStackList.Count, frameStackList.Width.Value);
			// Only base-area pixels are set; y picks the frame in the stack and the matrix row, x
			// the pixel and column.
			baseArea.ForEveryPixel((x, y) => {
				RtFrame frame = GetRealtimeFrame(frameStackList[y]);
				// Absorbance frames supply their reference value for the band; other frames supply
				// their own value at that wavelength index.
				if (frame is RtFrameAbsorbance) {
					matrix.SetValue(y, x, ((RtFrameAbsorbance)frame).GetReferenceValue(band, x), false);
				} else {
					matrix.SetValue(y, x, frame[(WavelengthIndex)band, (PixelIndex)x], false);
				}
			});
			return matrix;
		}

		public override bool CalculateAverages => true;

		public class Info : AbstractSegmentationInfo {
			public override AbstractBreezeFunction CreateFunction() {
				return new StructureSegmentation(this);
			}

			public override string Name {
				get {
					return "StructureSegmentation";
				}
			}
		}

	}

}
