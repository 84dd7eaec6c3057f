using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Worker;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.Measure;
using Jallavia.Breeze.Api.Util.Raw;

namespace Jallavia.Breeze.Api.Util
{
	/// <summary>
	/// Calculates and stores statistical frame metadata.
	/// </summary>
	public class FrameStatistics : IWork
	{
		// readonly context
		private readonly int _rows;
		private readonly int _columns;
		private readonly float _maxPixelValue;
		private readonly BlockLayout _blockLayout;

		// state
		private RawFrame _currentFrame;
		private int _frameStepOffset;

		// cached buffers
		private readonly float[] _origLine;
		private readonly float[] _sumSquaredDiffs;
		private readonly float[] _lineSumSquaredDiffs;
		private readonly float[] _avgLineData;
		private readonly float[] _tempAccumulatorBuffer;
		private readonly int _pixelValuesPerColumn;


		// public props
		public FloatMatrix StdDevMatrix { get; private set; }
		public FloatMatrix StDevLines { get; private set; }
		public FloatMatrix AverageLine { get; private set; }
		public int[] SaturatedPixels { get; private set; }
		public int[] TotalSaturated { get; private set; }
		public float[] PixelTop95PercentMaxValues { get; private set; }
		public int SampledFramesCount { get; private set; }

		public DistributionSummary CubeStats { get; private set; }
		public Top95Summary Top95Stats { get; private set; }



		/// <summary>
		/// Initializes a new instance of the <see cref="FrameStatistics"/> class
		/// by calculating saturated pixels and standard deviation of the spectral reference.
		/// </summary>
		/// <param name="reference">Spectral reference</param>
		/// <param name="maxPixelValue">Maximum value of a pixel (65535)</param>
		/// <param name="maxFrames">Maximum number of frames to calculate saturated pixels in, by default it's int.MaxValue</param>
		public FrameStatistics(SpectralReference reference, float maxPixelValue = 65535, int maxFrames = int.MaxValue)
			: this(reference.RawFile.ReadHeader(), reference.Average(), reference.ReadSingleFrameIterator(), maxPixelValue, maxFrames)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="FrameStatistics"/> class
		/// by calculating saturated pixels and standard deviation of the float frames.
		/// </summary>
		public FrameStatistics(RawHeader header, FloatFrame averageFrame, IEnumerable<RawFrame> framesIterator, float maxPixelValue = 65535, int maxFrames = 25)
		{
			// Rows are spectral bands and columns are pixels across the line; every flat index
			// below is row * _columns + col.
			_rows = header.BandCount.Value;
			_columns = header.LineWidth.Value;
			_maxPixelValue = maxPixelValue;

			StdDevMatrix = new FloatMatrix(_rows, _columns);
			AverageLine = new FloatMatrix(1, _columns);
			StDevLines = new FloatMatrix(1, _columns);
			SaturatedPixels = new int[_columns];
			TotalSaturated = new int[_columns];
			PixelTop95PercentMaxValues = new float[_columns];

			int totalDataPoints = _rows * _columns;
			_sumSquaredDiffs = new float[totalDataPoints];
			_lineSumSquaredDiffs = new float[_columns];
			_origLine = averageFrame.OrigLine;
			_avgLineData = AverageLine.Data;

			// Determine sampling rate to respect maxFrames

			int totalFramesInFile = header.FrameCount.Value;
			// The accumulator holds every sampled value in one array, so the frame count is kept
			// within what an int-indexed buffer can address.
			maxFrames = Math.Min(maxFrames, Math.Max(1, Array.MaxLength / Math.Max(1, totalDataPoints)));
			// Sampling stride: with 1000 frames in the file and maxFrames 25 the step is 40, so
			// frames 0, 40, 80 and so on are used. Fewer frames than maxFrames gives a step of 1.
			int step = Math.Max(1, totalFramesInFile / maxFrames);
			// An empty file samples nothing, and the buffer, median and top-95 paths then take
			// their zero branches.
			int maxFramesToSample = totalFramesInFile > 0 ? Math.Min(totalFramesInFile, maxFrames) : 0;

			// Each column owns a slot of this many floats in the accumulator, enough for every
			// band of every sampled frame. For example, 25 frames of 200 bands gives 5000 floats
			// per column.
			_pixelValuesPerColumn = maxFramesToSample * _rows;

			// Rent temporary buffer for the streaming parallel dataset
			int bufferSize = _columns * _pixelValuesPerColumn;
			var pool = ArrayPool<float>.Shared;
			// A rented array can be longer than asked for and holds old data, so only the indices
			// written by Perform are ever read back.
			_tempAccumulatorBuffer = bufferSize > 0 ? pool.Rent(bufferSize) : Array.Empty<float>();

			// Average line calculation in parallel
			Parallel.For(0, _columns, col =>
			{
				double sum = 0;
				for (int row = 0; row < _rows; row++)
					sum += _origLine[row * _columns + col];
				_avgLineData[col] = (float)(sum / _rows);
			});

			// Execute real-time parallel extraction and variance calculation single worker session
			int workerCount = Math.Max(1, Math.Min(Environment.ProcessorCount, _columns));
			using (var workers = new RtWorkers(workerCount))
			{
				// Perform reads this layout, so it has to be set before the first Apply call.
				_blockLayout = new BlockLayout(header.LineWidth, workerCount);

				int processedFrames = 0;
				int i = 0;

				foreach (var frame in framesIterator)
				{
					if (processedFrames >= maxFramesToSample)
						break;

					if (i % step == 0)
					{
						// Each sampled frame writes its bands at this offset inside every column
						// slot, so frame n fills [n*_rows, (n+1)*_rows).
						_frameStepOffset = processedFrames * _rows;
						// Perform reads this field, so it has to be set before Apply dispatches
						// the blocks.
						_currentFrame = frame;
						processedFrames++;

						// Dispatch blocks to our pre-allocated pool persistent threads!
						workers.Apply(this, _blockLayout.GetBlockCount());
					}
					i++;
				}

				// Release frame reference
				_currentFrame = null;
				SampledFramesCount = processedFrames;
				// Calculate standard deviation in parallel
				float divisor = (processedFrames > 1 ? processedFrames - 1 : 1);
				var stdDevData = StdDevMatrix.Data;
				Parallel.For(0, totalDataPoints, index => { stdDevData[index] = MathF.Sqrt(_sumSquaredDiffs[index] / divisor); });
				var stDevLinesData = StDevLines.Data;
				Parallel.For(0, _columns, col => { stDevLinesData[col] = MathF.Sqrt(_lineSumSquaredDiffs[col] / divisor); });

				// Finalize statistics
				CalculateTop95MaxValues(processedFrames * _rows);
				Top95Stats = new Top95Summary(PixelTop95PercentMaxValues, SaturatedPixels, TotalSaturated);
				CubeStats = CalculateCubeStatistics(processedFrames);

				// Return buffer to pool
				if (bufferSize > 0)
					pool.Return(_tempAccumulatorBuffer, clearArray: false);
			}
		}

		private void CalculateTop95MaxValues(int totalPixelCount)
		{
			if (totalPixelCount <= 0)
			{
				Array.Fill(PixelTop95PercentMaxValues, 0f);
				return;
			}

			// The 95th-percentile rank is clamped into range. For 5000 values it is index 4750 of
			// the values in ascending order.
			int top95Index = Math.Clamp((int)(totalPixelCount * 0.95f), 0, totalPixelCount - 1);

			// Parallel loop across columns to extract and calculate top 95% anomalies without O(N log N) sorting
			Parallel.For(0, _columns, col =>
			{
				int offset = col * _pixelValuesPerColumn;

				// Create a temporary span over exactly what is populated for this column
				Span<float> colSpan = _tempAccumulatorBuffer.AsSpan(offset, totalPixelCount);

				// Execute quick selection mutating colSpan (O(N) average complexity)
				PixelTop95PercentMaxValues[col] = QuickSelect(colSpan, top95Index);
			});
		}

		/// <summary>
		/// Calculates complete cube statistics (Min, Mean, Median, Max, Std) in O(N) time
		/// via parallel quick select and column-parallel aggregations.
		/// </summary>
		private DistributionSummary CalculateCubeStatistics(int processedFrames)
		{
			// Number of values we actually wrote per column into _tempAccumulatorBuffer
			int valuesPerCol = processedFrames * _rows;
			// This is a long because columns times values can pass int range, but it is cast back
			// to int when the span is built.
			long totalValues = (long)_columns * valuesPerCol;
			if (totalValues <= 0)
				return DistributionSummary.Empty;

			float[] colMins = new float[_columns];
			float[] colMaxs = new float[_columns];
			double[] colSums = new double[_columns];

			// 1st parallel pass: per-column min / max / sum from the dense buffer
			Parallel.For(0, _columns, col =>
			{
				int offset = col * _pixelValuesPerColumn;
				float localMin = float.MaxValue;
				float localMax = float.MinValue;
				double localSum = 0;
				for (int i = 0; i < valuesPerCol; i++)
				{
					float v = _tempAccumulatorBuffer[offset + i];
					if (v < localMin) localMin = v;
					if (v > localMax) localMax = v;
					localSum += v;
				}
				colMins[col] = localMin;
				colMaxs[col] = localMax;
				colSums[col] = localSum;
			});

			// Reduce per-column extrema into global caller stack variables
			float globalMin = float.MaxValue;
			float globalMax = float.MinValue;
			double globalSum = 0;
			for (int col = 0; col < _columns; col++)
			{
				if (colMins[col] < globalMin) globalMin = colMins[col];
				if (colMaxs[col] > globalMax) globalMax = colMaxs[col];
				globalSum += colSums[col];
			}

			// The mean is the population mean over every sampled value in the cube.
			double mean = globalSum / totalValues;

			// 2nd parallel pass: per-column sum of squared deviations from global mean → std (no extra buffer!)
			double[] colSumSq = new double[_columns];
			Parallel.For(0, _columns, col =>
			{
				int offset = col * _pixelValuesPerColumn;
				double local = 0;
				for (int i = 0; i < valuesPerCol; i++)
				{
					double d = _tempAccumulatorBuffer[offset + i] - mean;
					local += d * d;
				}
				colSumSq[col] = local;
			});

			double totalSumSq = 0;
			for (int col = 0; col < _columns; col++)
				totalSumSq += colSumSq[col];

			// Standard deviation over all N values
			double std = Math.Sqrt(totalSumSq / totalValues);

			// Standard Error of the Mean (SEM)
			double stdError = std / Math.Sqrt(totalValues);


			// Compact the buffer in-place so each column's values are contiguous.
			// Source occupies [col*_pixelValuesPerColumn .. col*_pixelValuesPerColumn+valuesPerCol).
			// Always shift left since valuesPerCol <= _pixelValuesPerColumn for every col.
			if (_pixelValuesPerColumn != valuesPerCol)
			{
				for (int col = 1; col < _columns; col++)
				{
					Array.Copy(_tempAccumulatorBuffer, col * _pixelValuesPerColumn,
							   _tempAccumulatorBuffer, col * valuesPerCol, valuesPerCol);
				}
			}

			Span<float> valuesSpan = _tempAccumulatorBuffer.AsSpan(0, (int)totalValues);

			// For an even count N this is the upper middle. Once it is selected, every value to
			// its left is less than or equal to it, so the lower middle is the largest element of
			// that left part.
			int medianKIndex = (int)(totalValues / 2L);
			float medianValue;
			if (totalValues % 2L == 1L)
			{
				medianValue = QuickSelect(valuesSpan, medianKIndex);
			}
			else
			{
				float upperMedian = QuickSelect(valuesSpan, medianKIndex);
				float lowerMedian = QuickSelect(valuesSpan[..medianKIndex], medianKIndex - 1);
				medianValue = (lowerMedian + upperMedian) * 0.5f;
			}

			// Min  Mean    Median  Max     Std
			return new DistributionSummary(globalMin, (float)mean, medianValue, globalMax, (float)std, (float)stdError);
		}

		/// <summary>
		/// Method is called by our parallel workers to process column saturations and standard deviation in RT.
		/// </summary>
		public void Perform(int threadId, int blockIndex)
		{
			// Each block is a run of whole columns, so no two workers ever write the same column,
			// the same accumulator slot or the same _sumSquaredDiffs entry.
			int lineStart = _blockLayout.Offsets[blockIndex];
			int colWidth = _blockLayout.GetBlockWidth(new BlockIndex(blockIndex));
			int lineEnd = lineStart + colWidth;

			float threshold = _maxPixelValue;
			for (int col = lineStart; col < lineEnd; col++)
			{
				bool hasSaturation = false;
				double localSum = 0;
				int localSaturatedInColumn = 0;

				// Accumulate independent column offsets to prevent False Sharing cache line ping-pongs
				int independentOffset = col * _pixelValuesPerColumn;
				// The deviation matrix is indexed column-major here (col*_rows+row), while
				// StdDevMatrix is filled from it by the same flat index.
				int independentRowStart = col * _rows;

				for (int row = 0; row < _rows; row++)
				{
					int index = row * _columns + col;
					int targetAvgLineIndex = independentRowStart + row;

					float val = _currentFrame[index];
					localSum += val;

					// Write value linearly into our thread-local segregated column bucket
					_tempAccumulatorBuffer[independentOffset + _frameStepOffset + row] = val;

					float delta = val - _origLine[index];
					_sumSquaredDiffs[targetAvgLineIndex] += delta * delta;

					if (val >= threshold)
					{
						localSaturatedInColumn++;
						hasSaturation = true;
					}
				}

				if (localSaturatedInColumn > 0)
					TotalSaturated[col] += localSaturatedInColumn;

				// This tracks how far the frame's mean across bands for this column is from the
				// reference line mean.
				float lineMean = (float)(localSum / _rows) - _avgLineData[col];
				_lineSumSquaredDiffs[col] += lineMean * lineMean;
				if (hasSaturation)
					SaturatedPixels[col]++;
			}
		}

		/// <summary>
		/// Selects the element at index k using the classic Quick Select algorithm (Hoare's Partition)
		/// in common O(N) execution time. NOTE: Mutates the provided span!
		/// </summary>
		private static float QuickSelect(Span<float> span, int k)
		{
			int left = 0;
			int right = span.Length - 1;

			// Only the part holding k is narrowed further. The span ends up partly reordered, and
			// callers depend on that for the median step.
			while (left < right)
			{
				// Median of three pivot selection to avoid worst-case O(N^2)
				int mid = left + (right - left) / 2;
				if (span[mid] < span[left]) Swap(span, left, mid);
				if (span[right] < span[left]) Swap(span, left, right);
				if (span[right] < span[mid]) Swap(span, mid, right);

				float pivotValue = span[mid];
				int i = left, j = right;

				while (i <= j)
				{
					while (span[i] < pivotValue) i++;
					while (span[j] > pivotValue) j--;

					if (i <= j)
					{
						Swap(span, i, j);
						i++; j--;
					}
				}

				if (k <= j)
					right = j;
				else if (k >= i)
					left = i;
				else
					break;
			}

			return span[k];
		}

		private static void Swap(Span<float> span, int i, int j)
		{
			float temp = span[i];
			span[i] = span[j];
			span[j] = temp;
		}

		public sealed record DistributionSummary(float Min, float Mean, float Median, float Max, float Std, float StdError)
		{
			/// <summary>
			/// An empty/default distribution summary with all fields set to zero.
			/// </summary>
			public static DistributionSummary Empty { get; } = new DistributionSummary(0, 0, 0, 0, 0, 0);

			/// <summary>
			/// Creates a <see cref="DistributionSummary"/> by computing aggregated statistics from a read-only span of float values.
			/// </summary>
			/// <param name="values">The source dataset array.</param>
			/// <returns>Computed statistics, or <see cref="Empty"/> if the collection is completely empty.</returns>
			public static DistributionSummary FromValues(ReadOnlySpan<float> values)
			{
				if (values.IsEmpty) return Empty;

				double sum = 0;
				for (int i = 0; i < values.Length; i++) sum += values[i];
				double mean = sum / values.Length;

				double sumSq = 0;
				for (int i = 0; i < values.Length; i++)
				{
					double diff = values[i] - mean;
					sumSq += diff * diff;
				}
				double std = values.Length > 1 ? Math.Sqrt(sumSq / (values.Length - 1)) : 0;
				// In this method StdError holds the coefficient of variation (std/mean), not
				// std/sqrt(n) as in the cube statistics.
				double stdError = mean != 0 ? std / mean : 0;
				// The values are copied before sorting, so the caller's span stays untouched.
				var sortedValues = values.ToArray();
				Array.Sort(sortedValues);

				float min = sortedValues[0];
				float max = sortedValues[^1];
				int mid = sortedValues.Length / 2;
				float median = sortedValues.Length % 2 == 1 ? sortedValues[mid] : (sortedValues[mid - 1] + sortedValues[mid]) * 0.5f;

				return new DistributionSummary(min, (float)mean, median, max, (float)std, (float)stdError);
			}
		}

		/// <summary>
		/// Provides summarized distribution metrics for the 95th percentile maximum pixel values
		/// and aggregated saturation metrics across columns.
		/// </summary>
		public sealed class Top95Summary
		{
			/// <summary>
			/// Initializes a new instance of the <see cref="Top95Summary"/> class.
			/// </summary>
			/// <param name="top95PerColumn">Array containing the 95th percentile maximum value for each column.</param>
			/// <param name="saturatedPixels">Array containing the count of saturated pixels per column.</param>
			/// <param name="totalSaturated">Array containing the total saturated pixel measurements per column.</param>
			public Top95Summary(float[] top95PerColumn, int[] saturatedPixels, int[] totalSaturated)
			{
				// Summary is built over the per-column 95th-percentile values; the two saturation
				// totals are plain sums across all columns.
				Summary = DistributionSummary.FromValues(top95PerColumn);
				if (saturatedPixels != null)
				{
					for (int i = 0; i < saturatedPixels.Length; i++)
					{
						SaturatedPixels += saturatedPixels[i];
					}
				}

				if (totalSaturated != null)
				{
					for (int i = 0; i < totalSaturated.Length; i++)
					{
						TotalSaturated += totalSaturated[i];
					}
				}
			}

			public DistributionSummary Summary { get; }
			public float Min => Summary.Min;
			public float Mean => Summary.Mean;
			public float Median => Summary.Median;
			public float Max => Summary.Max;
			public float Std => Summary.Std;
			public float StdError => Summary.StdError;

			public int SaturatedPixels { get; }

			public int TotalSaturated { get; }
		}
	}
}
