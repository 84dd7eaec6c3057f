using System;
using System.Collections.Generic;
using System.Linq;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.MultiCamera;
using Jallavia.Breeze.Api.RealTime.Frames;
using static Jallavia.Breeze.Api.Util.Measure.SpectralReference;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;
using static Jallavia.Breeze.Api.Entry.Workflows.RtWorkflow;

namespace Jallavia.Breeze.Api.Util.References;

/// <summary>
/// Holds the dark frame, the reciprocal of (white - dark) and an optional later dark frame used to
/// calibrate measured frames.
/// </summary>
public sealed class RefFrame
{
	public readonly RtFrame MinRefFrame;
	public readonly RtFrame OneDivAbsRefFrame;
	public readonly RtFrame MinAfterRefFrame;
	public readonly float WhiteTemperature;
	public RtFrame TempAdjustmentMatrix;

	/// <summary>
	/// Build a reference frame. White avg is substracted by dark avg for
	/// calculating the difference (minus dark) needed for each level intensity.
	/// </summary>
	/// <param name="minRefFrame">average dark reference</param>
	/// <param name="oneDivAbsRefFrame">one divided by average dark reference</param>
	/// <param name="minAfterRefFrame">average dark reference after</param>
	/// <param name="temperature">temperature</param>
	public RefFrame(RtFrame minRefFrame, RtFrame oneDivAbsRefFrame, RtFrame minAfterRefFrame = null, float temperature = 0)
	{
		MinRefFrame = minRefFrame;
		OneDivAbsRefFrame = oneDivAbsRefFrame;
		MinAfterRefFrame = minAfterRefFrame;
		WhiteTemperature = temperature;
	}

	/// <summary>
	/// The dark average is stored in AverageDarkReference, and the white average in
	/// AverageWhiteReference when a white reference is given.
	/// </summary>
	public static RefFrame CreateRefFrameFromReferences(
		RtReference references,
		int blocks,
		int[] incIdxArray,
		ReferenceConvertTo convertTo = ReferenceConvertTo.None,
		int cameraId = 0,
		StrayLightManager strayLight = null,
		IntegrationTime.IntegrationTimes integrationTimes = null)
	{
		var dark = references.DarkReference[cameraId];
		var darkAfter = references.DarkReferenceAfter[cameraId];
		var darkWr = references.DarkReferenceWr[cameraId];
		var white = references.WhiteReference[cameraId];
		
		// Despite its name, whiteAve holds the dark average for the selected camera.
		FloatFrame whiteAve = dark?.Average();
		// Resets a dark average matrix to zeros if there's none, but white reference is defined.
		if (whiteAve == null && white != null) {
		    var refFrame = white.Frames[0];
		    whiteAve = new FloatFrame(refFrame.Rows, refFrame.Columns, refFrame.BandNames, 0);
		}
		
		FloatFrame maxAve = null;
		FloatFrame minAveAfter = darkAfter?.Average();
		FloatFrame minAveWr = darkWr?.Average();
		var whiteAveList = new List<FloatFrame> { whiteAve }; // list of imgs to use when generating merged image
		var minAveWrList = new List<FloatFrame> { minAveWr }; // list of only WL affected dark targets to use when generating merged image
		var maxAveList = new List<FloatFrame>(); // list of ave ref after application strayl & integration adjust, init here for S1 + S2 case, to use for tesselation/scale too

		// In merged modes the dark averages of the other cameras are appended so that list index
		// matches camera index.
		if (MultiCamera.MultiCamera.IsMerged(references.MultiCameraMode))
		{
			// S2 Skip first as that's already available above
			for (var idx = 1; idx < references.DarkReference.Length; idx++) {
				whiteAveList.Add(references.DarkReference[idx]?.Average() ?? whiteAve);
			    minAveWrList.Add(references.DarkReferenceWr != null
				        && references.DarkReferenceWr.Length > idx
				        && references.DarkReferenceWr[idx] != null ? references.DarkReferenceWr[idx].Average() : null);
			}
		}

		// Radiance mapping for ZalneTia. It's not managed in the above mapping, because there's no dark average (not yet present).
		if (convertTo.Equals(ReferenceConvertTo.Radiance))
		{
			var header = references.BinaryHeader[cameraId];
			if (header == null)
				throw new Exception("Radiance conversion is not supported for this data (missing header).");
			// The header background is used only when no dark recording was averaged.
			if (ZalneTiaHelper.HasData(header.background))
			{
				whiteAve ??= CreateHeaderFrame(header.background, header, applyBadPixels: true);
				// The later background is taken only if it differs from the first, otherwise no
				// after-dark frame is built.
				if (minAveAfter == null && header.backgroundLast != null && ZalneTiaHelper.BackgroundDifferent(header))
					minAveAfter = CreateHeaderFrame(header.backgroundLast, header, applyBadPixels: true);
			}
			var oneDivAbsMatrix = ComputeZalneTiaOneDivAbs(header, calib: true);
			return new RefFrame(CreateFrame(whiteAve, blocks, incIdxArray), CreateFrame(oneDivAbsMatrix, blocks, incIdxArray), CreateFrame(minAveAfter, blocks, incIdxArray));
		}

		var temperature = 0.0f;
		if (white != null)
		{
			// The integration time of the selected camera applies, indexed by cameraId; a single
			// time given for all cameras applies to any of them.
			var selectedIntTime = integrationTimes != null && cameraId < integrationTimes.Length ? integrationTimes[cameraId] : integrationTimes?[0];
			var maxAveMatrix = CreateMaxRef(white, whiteAve, minAveWr, strayLight, selectedIntTime, incIdxArray);
			maxAveList.Add(maxAveMatrix);   // S2 mode needs access to ReferenceFrame derivatives (like 1/abs) so adding S1 MaxRef here also
			maxAve = maxAveMatrix;

			// S2 Mode - doing all ReferenceFrame products based on this already IntTime Corrected widefieldframe. 1/Abs() further down (no Intt corr needed)
			if (Jallavia.Breeze.Api.MultiCamera.MultiCamera.IsMerged(references.MultiCameraMode))
			{
				for (var idx = 1; idx < references.WhiteReference.Length; idx++)
				{
					var reference = references.WhiteReference[idx];
					if (reference != null)
					{
						// Falls back to the first camera's dark frame when a camera had no dark
						// recording of its own.
						var whiteAveEl = idx < whiteAveList.Count ? whiteAveList[idx] : whiteAve;
						var minAveWrEl = idx < minAveWrList.Count ? minAveWrList[idx] : minAveWr;
						var intTime = integrationTimes != null && idx < integrationTimes.Length ? integrationTimes[idx] : null;
						maxAveList.Add(CreateMaxRef(reference, whiteAveEl, minAveWrEl, strayLight, intTime, incIdxArray));
					}
				}
			}

			// The temperature is taken from the selected camera's white reference only.
			temperature = white.Temperature();
		}
		// Build up merged images
		// Parallel mode stitches the images horizontally
		if (references.MultiCameraMode == global::Jallavia.Breeze.Api.MultiCamera.MultiCamera.MultiCameraMode.Parallel)
		{
			// Example: two cameras of 200x1024 and 180x512 give a 200x1536 frame, and the missing
			// rows of the smaller camera stay 0.
			var height = whiteAveList.Max(m => m.Rows.Value);
			var width = whiteAveList.Sum(m => m.Columns.Value);
			whiteAve = CreateParallelMatrix(whiteAveList, height, width);

			if (white != null)
			{
				maxAve = CreateParallelMatrix(maxAveList, height, width);
			}
		}
		// ScaleDown / ScaleUp mode merges images vertically
		// Scale down resizes based on the smallest image in the horizontal direction
		// Scale up resizes based on the largest image in the horizontal direction
		else if (references.MultiCameraMode == global::Jallavia.Breeze.Api.MultiCamera.MultiCamera.MultiCameraMode.ScaleDown ||
		         references.MultiCameraMode == global::Jallavia.Breeze.Api.MultiCamera.MultiCamera.MultiCameraMode.ScaleUp)
		{
			// Example: 200x1024 and 180x512 in ScaleDown give 380x512, and in ScaleUp give
			// 380x1024.
			var height = whiteAveList.Sum(m => m.Rows.Value);
			var width = references.MultiCameraMode == global::Jallavia.Breeze.Api.MultiCamera.MultiCamera.MultiCameraMode.ScaleDown ? whiteAveList.Min(m => m.Columns.Value) : whiteAveList.Max(m => m.Columns.Value);
			whiteAve = ScaleIntoAverage(whiteAveList, height, width);

			if (white != null)
			{
				maxAve = ScaleIntoAverage(maxAveList, height, width);
			}
		}

		// The band selection is applied after merging, so its indices refer to rows of the merged
		// frame.
		var refMatrix = incIdxArray != null ? new FloatFrame(whiteAve, incIdxArray) : whiteAve;
		references.AverageDarkReference[cameraId] = FloatFrame.From(refMatrix);

		if (white == null)
		{
			var header = references.BinaryHeader[cameraId];
			if (header != null)
			{
				// Without a white reference the header's RE values give the reciprocal factors,
				// without quantum efficiency or spectral calibration.
				var oneDivAbsMatrix = ComputeZalneTiaOneDivAbs(header, calib: false);
				return new RefFrame(new RtFrame(refMatrix, blocks), CreateFrame(oneDivAbsMatrix, blocks, incIdxArray));
			}
			return new RefFrame(new RtFrame(refMatrix, blocks), null);
		}
		else
		{
			var maxRefMatrix = incIdxArray != null ? new FloatFrame(maxAve, incIdxArray) : maxAve;
			references.AverageWhiteReference[cameraId] = FloatFrame.From(maxRefMatrix);
			return CreateRefFrame(refMatrix, maxRefMatrix, minAveAfter, minAveWr, blocks, temperature);
		}
	}

	/// <summary>
	/// The white matrix must already have the dark frame added back, because the dark is subtracted
	/// here again.
	/// </summary>
	public static RefFrame CreateRefFrame(FloatFrame minRefMatrix, FloatFrame maxRefMatrix, FloatFrame minAfterReftMatrix, FloatFrame minWrReftMatrix, int blocks, float temperature = 0f)
    {
        // Dark and white frames must have the same size, otherwise this throws.
        ValidateMatchingDimensions(minRefMatrix, maxRefMatrix, "Dark reference", "White reference");

		var defaultFrame = new FloatFrame(maxRefMatrix.Rows.Value, maxRefMatrix.Columns.Value);
		// A dummy wavelength targatted dark frame is used if provided frame isn't correct (a bit weak but maintains backwards compatibility).
		var useMinRefMatrix = minWrReftMatrix != null && minWrReftMatrix.OrigLine.Length == defaultFrame.OrigLine.Length ? minWrReftMatrix : minRefMatrix;
		// Creates one matrix which is substracting values: white - dark
		maxRefMatrix.Subi(useMinRefMatrix, defaultFrame);
		// Values that are zero or negative become 0, so pixels with white not above dark give 0
		// after calibration.
		InvertValuesInPlace(defaultFrame);

		var refFrame = new RtFrame(minRefMatrix, blocks);
		var one_div_abs_refFrame = new RtFrame(defaultFrame, blocks);
		var minAfter_refFrame = minAfterReftMatrix != null ? new RtFrame(minAfterReftMatrix, blocks) : null;
		return new RefFrame(refFrame, one_div_abs_refFrame, minAfter_refFrame, temperature);
	}

	private static FloatFrame CreateMaxRef(WhiteReference whiteReference, FloatFrame minRefMatrix, FloatFrame minWrRefMatrix, StrayLightManager strayLight, IntegrationTime integrationTime, int[] incIdxArray)
	{
		var avg = whiteReference.Average();
		ValidateMatchingDimensions(minRefMatrix, avg, "Dark reference", "White reference");

		// A dummy wavelength targatted dark frame is used if provided frame isn't correct (a bit weak but maintains backwards compatibility).
		var darkMatrix = minWrRefMatrix != null && minWrRefMatrix.Rows.Value == avg.Rows.Value && minWrRefMatrix.Columns.Value == avg.Columns.Value
			? minWrRefMatrix
			: minRefMatrix;

		strayLight?.ApplyWhite(avg, incIdxArray);

		// Example: a requested 10 ms against a recorded 5 ms gives a factor of 2 for the white
		// signal.
		var intTime = whiteReference.IntegrationTime();
		var intTimeMod = integrationTime != null && integrationTime.Value > 0 && intTime != null && intTime.Value > 0
			? integrationTime.Value / intTime.Value
			: 1f; // avoids division by zero and protects against unlikely negative numbers
		// Reflectance is indexed by row, so it needs one value per band.
		var reflectence = whiteReference.ReferenceTarget?.Values;
		for (var col = 0; col < avg.Columns.Value; col++)
		{
			for (var row = 0; row < avg.Rows.Value; row++)
			{
				var value = avg[row, col] - darkMatrix[row, col];
				// Only a positive signal is divided by reflectance and scaled, so dark-level
				// pixels are kept as they are.
				if (value > 0)
				{
					// Apply reflectance of the reference target, if it is a ZalneTia referece image
					if (reflectence != null) value /= reflectence[row];
					value *= intTimeMod;
				}
				// The dark frame is added back because CreateRefFrame subtracts it again.
				avg[row, col] = value + darkMatrix[row, col];
			}
		}

		return avg;
	}

	/// <summary>
	/// Example: RE 2 and a row factor of 0.5 give 1, and an RE of 0 gives 1 rather than infinity.
	/// </summary>
	private static FloatFrame ComputeZalneTiaOneDivAbs(ZalneTiaHeader header, bool calib)
	{
		var minAve = CreateHeaderFrame(header.RE, header, applyBadPixels: false);
		var oneOverAbs = new FloatFrame(minAve.Rows.Value, minAve.Columns.Value);
		var qe = calib ? header.QE : null;
		var spectral = calib ? header.spectralCalib : null;
		var spectralDelta = calib ? header.CalcSpectralDelta() : null;
		// A scaling of 0 from the header is treated as 1 in the row factor.
		var scale = calib ? header.GetScalingComp() : 0.0;

		for (var row = 0; row < minAve.Rows.Value; row++)
		{
			var rowFactor = calib ? qe[row] * spectralDelta[row] * spectral[row] * (scale != 0.0 ? scale : 1.0) : 1.0;
			for (var col = 0; col < minAve.Columns.Value; col++)
			{
				var absVal = minAve[row, col] * rowFactor;
				oneOverAbs[row, col] = absVal != 0.0 ? (float)(1.0 / absVal) : 1f;
			}
		}

		return oneOverAbs;
	}

	private static void InvertValuesInPlace(FloatFrame frame)
	{
		var data = frame.OrigLine;
		for (var i = 0; i < data.Length; i++)
		{
			var v = data[i];
			data[i] = v > 0f ? 1f / v : 0f;
		}
	}

	private static void ValidateMatchingDimensions(FloatFrame frameA, FloatFrame frameB, string labelA, string labelB)
	{
		if (frameA.Rows.Value != frameB.Rows.Value || frameA.Columns.Value != frameB.Columns.Value)
			throw new Exception($"{labelA} ({frameA.Columns.Value}p x {frameA.Rows.Value}w) " +
			                    $"has not the same dimensions as {labelB} ({frameB.Columns.Value}p x {frameB.Rows.Value}w)");
	}

	private static FloatFrame CreateParallelMatrix(List<FloatFrame> refMatrices, int numberOfWaveLengths, int numberOfColumns)
	{
		var returnMatrix = new FloatFrame(numberOfWaveLengths, numberOfColumns);
		var pOffset = 0;
		for (var i = 0; i < refMatrices.Count; i++)
		{
			var frame = refMatrices[i];
			ParallelIntoAverageMatrix(in returnMatrix, in frame, pOffset);
			pOffset += refMatrices[i].Columns.Value;
		}

		return returnMatrix;
	}

	private static void ParallelIntoAverageMatrix(in FloatFrame dest, in FloatFrame source, int pOffset = 0)
	{
		for (var wl = 0; wl < source.Rows.Value; wl++)
		{
			for (var p = 0; p < source.Columns.Value; p++)
			{
				dest[wl, pOffset + p] = source[wl, p];
			}
		}
	}

	/// <summary>
	/// Merges multiple reference matrices vertically and scales in horizontal direction
	/// This is used for the Scale down and Scale up multi camera modes
	/// </summary>
	private static FloatFrame ScaleIntoAverage(List<FloatFrame> refMatrices, int numberOfWaveLengths, int numberOfColumns)
	{
		var returnMatrix = new FloatFrame(numberOfWaveLengths, numberOfColumns);
		var wlOffset = 0;
		for (var i = 0; i < refMatrices.Count; i++)
		{
			var frame = refMatrices[i];
			ScaleIntoAverageMatrix(in returnMatrix, in frame, wlOffset);
			wlOffset += refMatrices[i].Rows.Value;
		}

		return returnMatrix;
	}

	/// <summary>
	/// Scales source horizontally down/up, the destination always has the same width.
	/// </summary>
	private static void ScaleIntoAverageMatrix(in FloatFrame dest, in FloatFrame source, int wlOffset = 0)
	{
		// Example: 1024 source columns into 512 give a step of 2, so every second pixel is copied
		// by nearest sampling and no averaging is done.
		var scaleFactor = (float)source.Columns.Value / dest.Columns.Value; // Convert source pixels (tavg) to destination pixels (id)
		for (var wl = 0; wl < source.Rows.Value; wl++)
		{
			var id = 0; // id refers to the index of the destination buffer. Incremented after each write.
			var tavg = 0.0f; // tavg refers to the pixel in the original source data. Incremented with scaleFactor.
			while (tavg < source.Columns.Value)
			{
				// Stops at the destination width because float steps can add one extra sample.
				if (id >= dest.Columns.Value) break;
				dest[wlOffset + wl, id++] = source[wl, (int)tavg];
				tavg += scaleFactor;
			}
		}
	}

	public static FloatFrame CreateHeaderFrame(double[] array, ZalneTiaHeader header, bool applyBadPixels)
	{
		// Header arrays are band-major, each band holding spatialSize values one after another.
		var frame = new FloatFrame((int)header.spectralSize, (int)header.spatialSize);
		for (var wl = 0; wl < header.spectralSize; wl++)
		{
			for (var pi = 0; pi < header.spatialSize; pi++)
				frame[wl, pi] = (float)array[wl * header.spatialSize + pi];
		}

		if (applyBadPixels)
			new BadPixels(header.BadPixelMap, true).Apply(frame);
		return frame;
	}

	private static RtFrame CreateFrame(FloatFrame matrix, int blocks, int[] incIdxArray)
	{
		if (matrix == null)
			return null;
		if (incIdxArray != null)
		{
			// Keeps only the selected bands, in the order given by incIdxArray.
			var newFrame = new FloatFrame(incIdxArray.Length, matrix.Columns.Value);
			for (var i = 0; i < incIdxArray.Length; i++)
			{
				for (var pCounter = 0; pCounter < matrix.Columns.Value; pCounter++)
				{
					newFrame[i, pCounter] = matrix[incIdxArray[i], pCounter];
				}
			}
			matrix = newFrame;
		}
		return new RtFrame(matrix, blocks);
	}
}
