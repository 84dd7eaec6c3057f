/*
 * Runs an ONNX Runtime model on one block of pixels and writes one value per pixel into the y
 * matrix. The constructor picks the input, score and optional predicted-label node names from the
 * session metadata, and sizes the score and label buffers for maxBlockSize pixels. Apply binds the
 * input as a [pixels, _rows] tensor. For Quantification the score output goes straight into
 * yArray; other types fill the buffers and turn scores into class numbers. CleanUp disposes only
 * the IO binding, not the session or run options.
 */
#nullable enable

using System;
using System.Buffers;
using System.Linq;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Matrix;

namespace Jallavia.Breeze.Api.RealTime.Module;

public class OnnxRtModule
{
	/// <summary>
	/// Lowest top score a pixel needs to keep its class, below it the pixel gets 0; at 0 the label
	/// output can be copied as it is.
	/// </summary>
	public float ConfidenceLevel { get; set; }

	private readonly InferenceSession _session;
	private readonly RunOptions _runOptions;
	private readonly bool _storeConfidence;
	private readonly ModelType _modelType;
	private readonly OrtIoBinding _ortIoBinding;
	private readonly int _numberOfClasses;
	private readonly int _rows;
	private readonly string _inputNodeName;
	private readonly string _scoreNodeName;
	private readonly string? _predictedLabelNodeName;
	private readonly float[] _scoreValues;
	private readonly uint[] _labelValues;
	private readonly bool _useLabelNode;

	public enum ModelType
	{
		Quantification,
		Classification,
		Clustering,
		Sample,
	}

	public OnnxRtModule(ModelType modelType, int maxBlockSize, int rows,
		InferenceSession session, RunOptions runOptions, bool storeConfidence = false)
	{
		_modelType = modelType;
		_rows = rows;
		_session = session;
		_runOptions = runOptions;
		_storeConfidence = storeConfidence;

		_ortIoBinding = _session.CreateIoBinding();
		// Uses an input named Features if there is one, otherwise the first input listed.
		_inputNodeName = _session.InputMetadata.ContainsKey("Features") ? "Features" : _session.InputMetadata.Keys.First();

		// Takes the first output whose name starts with Score, in any case; a model with a single
		// output uses that output whatever its name.
		_scoreNodeName = _session.OutputMetadata.Keys.FirstOrDefault(k => k.StartsWith("Score", StringComparison.InvariantCultureIgnoreCase))!;
		if (_session.OutputMetadata.Count == 1)
		{
			_scoreNodeName = _session.OutputMetadata.First().Key;
		}
		else if (_scoreNodeName == null)
		{
			throw new CodedException(CodedMessage.ModelError, "Score node not found");
		}

		if (_modelType is ModelType.Classification or ModelType.Clustering or ModelType.Sample)
		{
			// Sample models have one score per pixel; the others take the class count from the
			// score output's last dimension, e.g. [N, 3] gives 3.
			_numberOfClasses = _modelType == ModelType.Sample
				? 1
				: _session.OutputMetadata[_scoreNodeName].Dimensions[^1];
			_scoreValues = new float[maxBlockSize * _numberOfClasses];

			// An underscore in the score node name selects PredictedLabel_output, otherwise
			// PredictedLabel.output; labels are used only if that node exists.
			_predictedLabelNodeName = _scoreNodeName.Contains('_') ? "PredictedLabel_output" : "PredictedLabel.output";
			if (_session.OutputMetadata.ContainsKey(_predictedLabelNodeName))
			{
				_useLabelNode = true;
				_labelValues = new uint[maxBlockSize];
			}
		}
	}

	public void Apply(in float[] dataToProcess, in FloatMatrix yArray)
	{
		var cols = yArray.Columns;

		// Exposes the first cols * _rows values as one row of _rows features per pixel, so each
		// pixel's features must lie next to each other.
		using var inputValue = OrtValue.CreateTensorValueFromMemory(
			OrtMemoryInfo.DefaultInstance,
			dataToProcess.AsMemory(0, cols * _rows),
			[cols, _rows]
		);

		_ortIoBinding.BindInput(_inputNodeName, inputValue);

		if (_modelType == ModelType.Quantification)
		{
			// The single output per pixel lands in the first cols entries of yArray.Data.
			using var outputValue = OrtValue.CreateTensorValueFromMemory(
				OrtMemoryInfo.DefaultInstance,
				yArray.Data.AsMemory(0, cols),
				[cols, 1L]
			);
			_ortIoBinding.BindOutput(_scoreNodeName, outputValue);
			_session.RunWithBinding(_runOptions, _ortIoBinding);
		}
		else
		{
			ExecuteClassificationBinding(cols);
			ProcessClassificationResults(yArray, cols);
		}
	}

	private void ExecuteClassificationBinding(int columns)
	{
		// For non-Quantification models cols must not exceed maxBlockSize, or slicing the
		// preallocated buffers throws.
		using var scoreOrtValue = OrtValue.CreateTensorValueFromMemory(
			OrtMemoryInfo.DefaultInstance,
			_scoreValues.AsMemory(0, columns * _numberOfClasses),
			[columns, _numberOfClasses]
		);
		_ortIoBinding.BindOutput(_scoreNodeName, scoreOrtValue);

		OrtValue? labelOut = null;
		if (_useLabelNode)
		{
			// Shapes the label tensor as [columns] or [columns, 1] to match the rank the model
			// declares.
			var dims = _session.OutputMetadata[_predictedLabelNodeName!].Dimensions.Length == 1
				? new[] { (long)columns }
				: new[] { (long)columns, 1L };
			labelOut = OrtValue.CreateTensorValueFromMemory(
				OrtMemoryInfo.DefaultInstance,
				_labelValues.AsMemory(0, columns),
				dims
			);
			_ortIoBinding.BindOutput(_predictedLabelNodeName!, labelOut);
		}

		_session.RunWithBinding(_runOptions, _ortIoBinding);
		labelOut?.Dispose();
	}

	private void ProcessClassificationResults(FloatMatrix yArray, int columns)
	{
		var yData = yArray.Data.AsSpan(0, columns);
		var labelData = _useLabelNode ? _labelValues.AsSpan(0, columns) : default;

		if (_modelType == ModelType.Clustering || _modelType == ModelType.Classification)
		{
			// With no threshold and no confidence to store, the model's labels are copied straight
			// across.
			if (ConfidenceLevel == 0f && _useLabelNode && !_storeConfidence)
			{
				for (int i = 0; i < columns; i++)
				{
					yData[i] = labelData[i];
				}
			}
			else
			{
				for (int block = 0; block < columns; block++)
				{
					var scoreSpan = _scoreValues.AsSpan(block * _numberOfClasses, _numberOfClasses);
					// The highest score wins: scores [0.1, 0.7, 0.2] with ConfidenceLevel 0.5 give
					// index 1. The stored value is then the label node's value or, without one,
					// class 2 (1-based). With ConfidenceLevel 0.8 the pixel becomes 0.
					var maxIndex = System.Numerics.Tensors.TensorPrimitives.IndexOfMax(scoreSpan);
					var maxValue = scoreSpan[maxIndex];

					if (maxValue >= ConfidenceLevel)
					{
						yArray[0, block] = _useLabelNode ? _labelValues[block] : maxIndex + 1;
					}
					else
					{
						yArray[0, block] = 0;
					}

					// The winning score is written at [1, block] beside the class at [0, block].
					if (_storeConfidence)
					{
						yArray[1, block] = maxValue;
					}
				}
			}
		}
		else if (_modelType == ModelType.Sample)
		{
			// A label of 1 becomes 1 and any other label 0.
			if (ConfidenceLevel == 0f && _useLabelNode)
			{
				for (int i = 0; i < columns; i++)
				{
					yData[i] = labelData[i] == 1 ? 1f : 0f;
				}
			}
			else
			{
				for (int i = 0; i < columns; i++)
				{
					// With ConfidenceLevel 0 and no label node, any non-negative score gives 1.
					yArray[i] = _scoreValues[i] >= ConfidenceLevel ? _useLabelNode ? _labelValues[i] : 1 : 0;
				}
			}
		}
	}

	public void CleanUp()
	{
		_ortIoBinding.Dispose();
	}
}
