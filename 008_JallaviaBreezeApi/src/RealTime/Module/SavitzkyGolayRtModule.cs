/*
 * Applies a Savitzky-Golay filter to each column of a block: each output is a weighted sum of the
 * Left values before it, itself and the Right values after it. Coefficients are passed in, read
 * from a setup, or built by CreateVector for a polynomial and derivative order. Version 1 zeroes
 * the edge outputs; other versions pad the column with its end values, and ApplyWithSimd is an AVX
 * variant of Apply. Each block number owns a scratch array in _rowValuesBlock, so blocks handled
 * at once never share one.
 */
#nullable enable
using MathNet.Numerics.LinearAlgebra;
using Jallavia.Breeze.Api.Util.Matrix;
using System;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using Jallavia.Breeze.Api.Util;

namespace Jallavia.Breeze.Api.RealTime.Module;

public class SavitzkyGolayRtModule : IRtModule
{
	public int Left { get; }

	public int Right { get; }

	/// <summary>
	/// Must hold Left + Right + 1 weights, since the loops read that many values per output.
	/// </summary>
	public float[]? Coefficients { get; private set; }
	private float[][]? _rowValuesBlock;
	public int Version { get; }

	public SavitzkyGolayRtModule(int left, int right, float[] coefficients, int version, int blocks)
	{
		// block arguments must lie in 0 .. blocks - 1; each array is created on first use.
		_rowValuesBlock = new float[blocks][];
		Left = left;
		Right = right;
		Coefficients = coefficients;
		Version = version;
	}

	public SavitzkyGolayRtModule(int left, int right, int polyOrder, int derivativeOrder, int version, int blocks)
		: this(left, right, CreateVector(left, right, polyOrder, derivativeOrder), version, blocks)
	{
	}

	public SavitzkyGolayRtModule(RtModelParameters.RtModuleSetup setup, int blocks) : this(setup.GetScalarInt("left", 0),
		setup.GetScalarInt("right", 0), setup.GetVectorFloat("vector"), setup.GetScalarInt("version", 1), blocks)
	{
	}

	public void Apply(FloatMatrix xMatrix, int block)
	{
		if (Version == 1)
		{
			ApplyWithZeros(xMatrix, block);
			return;
		}

		var rows = xMatrix.Rows; 
		var byteCount = rows * sizeof(float); 
		var columns = xMatrix.Columns;
		var localLeft = Left;
		var localRight = Right;
		var coefficientsSpan = Coefficients;

		// Sized from the first column height seen; laid out as Left copies of the first value, the
		// column, then Right copies of the last value.
		_rowValuesBlock[block] ??= new float[rows + localLeft + localRight];

		var data = xMatrix.Data;
		var tempArray = _rowValuesBlock[block];
		var rowCounter = 0;
		var copyStartIndex = localLeft + rows;

		for (var col = 0; col < columns; col++)
		{
			// Working from a copy lets results be written back into data without reading values
			// already overwritten.
			Buffer.BlockCopy(data, rowCounter * sizeof(float), tempArray, localLeft * sizeof(float), byteCount); 

			Array.Fill(tempArray, data[rowCounter], 0, localLeft); 
			Array.Fill(tempArray, data[rowCounter + rows - 1], copyStartIndex, localRight);

			unsafe
			{
				fixed (float* buffPtrBase = tempArray, coeffPtr = coefficientsSpan)
				{
					// Output row r is the dot product of the weights with padded positions r .. r
					// + Left + Right. With Left = Right = 1, weights of 1/3 and column [3, 6, 9],
					// the padded column is [3, 3, 6, 9, 9] and the output [4, 6, 8].
					for (var row = 0; row < rows; row++)
					{
						var sum = 0.0f;
						var buffPtr = buffPtrBase + row;

						for (var i = 0; i < coefficientsSpan.Length; i++)
						{
							sum += coeffPtr[i] * buffPtr[i];
						}

						data[row + rowCounter] = sum;
					}
				}
			}

			rowCounter += rows;
		}
	}

	public unsafe void ApplyWithSimd(FloatMatrix xMatrix, int block)
	{
		if (Version == 1)
		{
			ApplyWithZeros(xMatrix, block);
			return;
		}

		var rows = xMatrix.Rows;
		var byteCount = rows * sizeof(float);
		var columns = xMatrix.Columns;
		var localLeft = Left;
		var localRight = Right;
		var coefficients = Coefficients;
		var coeffLength = coefficients.Length;

		_rowValuesBlock[block] ??= new float[rows + localLeft + localRight];

		var data = xMatrix.Data;
		var tempArray = _rowValuesBlock[block];
		var rowCounter = 0;
		var copyStartIndex = localLeft + rows;

		for (var col = 0; col < columns; col++)
		{
			Buffer.BlockCopy(data, rowCounter * sizeof(float), tempArray, localLeft * sizeof(float), byteCount);

			Array.Fill(tempArray, data[rowCounter], 0, localLeft);
			Array.Fill(tempArray, data[rowCounter + rows - 1], copyStartIndex, localRight);

			fixed (float* buffPtrBase = tempArray, coeffPtr = coefficients, dataPtr = data)
			{
				for (var row = 0; row < rows; row++)
				{
					var sum = 0.0f;
					var buffPtr = buffPtrBase + row;

					var i = 0;

					// AVX-512 takes 16 weights per step and AVX2 8; the scalar loop below does the
					// rest, or all of it when neither is supported.
					if (Avx512F.IsSupported)
					{
						var vectorSize = Vector512<float>.Count;
						for (; i <= coeffLength - vectorSize; i += vectorSize)
						{
							var vCoeff = Avx512F.LoadVector512(coeffPtr + i);
							var vBuff = Avx512F.LoadVector512(buffPtr + i);

							var vProd = Avx512F.Multiply(vCoeff, vBuff);

							var low = Avx512F.ExtractVector256(vProd, 0);
							var high = Avx512F.ExtractVector256(vProd, 1);

							var hAdd1 = Avx.HorizontalAdd(low, low);
							hAdd1 = Avx.HorizontalAdd(hAdd1, hAdd1);

							var hAdd2 = Avx.HorizontalAdd(high, high);
							hAdd2 = Avx.HorizontalAdd(hAdd2, hAdd2);

							// The two hadds leave each 128-bit lane's sum repeated in that lane;
							// element 0 gives the lower lane's sum and element 4 gives the upper
							// lane's sum. Summation order therefore differs from the scalar
							// path, so results may differ in the last bits.
							sum += hAdd1.GetElement(0) + hAdd1.GetElement(4) + hAdd2.GetElement(0) + hAdd2.GetElement(4);
						}
					}
					else if (Avx2.IsSupported)
					{
						var vectorSize = Vector256<float>.Count;
						for (; i <= coeffLength - vectorSize; i += vectorSize)
						{
							var vCoeff = Avx.LoadVector256(coeffPtr + i);
							var vBuff = Avx.LoadVector256(buffPtr + i);

							var vProd = Avx.Multiply(vCoeff, vBuff);

							// As in the AVX-512 branch, elements 0 and 4 hold the two 128-bit lane
							// sums.
							var hAdd = Avx.HorizontalAdd(vProd, vProd);
							hAdd = Avx.HorizontalAdd(hAdd, hAdd);

							sum += hAdd.GetElement(0) + hAdd.GetElement(4);
						}
					}

					for (; i < coeffLength; i++)
					{
						sum += coeffPtr[i] * buffPtr[i];
					}

					dataPtr[row + rowCounter] = sum;
				}
			}

			rowCounter += rows;
		}
	}

	public void ApplyWithZeros(FloatMatrix xMatrix, int block)
	{
		var nrows = xMatrix.Rows; 
		var byteCount = nrows * sizeof(float);
		var ncols = xMatrix.Columns;
		var rowsMinusRight = nrows - Right;
		var left = Left;
		var right = Right;
		var a = Coefficients;
		var values = xMatrix.Data;
		var rows = xMatrix.Rows;

		// Version is fixed per instance, so this unpadded buffer never meets Apply's padded
		// layout.
		_rowValuesBlock[block] ??= new float[nrows];

		var row_values = _rowValuesBlock[block];
		var baseIndex = 0;

		for (var colIndex = 0; colIndex < ncols; colIndex++)
		{
			Buffer.BlockCopy(values, baseIndex * sizeof(float), row_values, 0, byteCount);

			// The first Left and last Right outputs are set to 0; Left = Right = 1 with weights of
			// 1/3 turn [3, 6, 9, 12] into [0, 6, 9, 0].
			Array.Fill(values, 0, baseIndex, left);
			Array.Fill(values, 0, baseIndex + rowsMinusRight, right);

			for (var rowIndex = left; rowIndex < rowsMinusRight; rowIndex++)
			{
				var sum = 0.0f;
				var k = rowIndex + right + 1;

				var aIndex = 0;
				// Reads inputs rowIndex - Left .. rowIndex + Right from the saved copy.
				for (var i = rowIndex - left; i < k; i++)
				{
					sum += a[aIndex] * row_values[i];
					aIndex++;
				}

				values[rowIndex + baseIndex] = sum;
			}

			baseIndex += rows;
		}
	}

	public override string ToString()
	{
		return "Savitzky-Golay";
	}

	public void CleanUp()
	{
		Coefficients = null;
		_rowValuesBlock = null;
	}

	/// <summary>
	/// Builds weights by least squares. J holds power sums over x = -usedLeft .. usedRight, and J a
	/// = e_d is solved for derivative order d. Weight h[x] is then a0 + a1 x + ... + ap x^p at each
	/// x.
	/// </summary>
	public static float[] CreateVector(int usedLeft, int usedRight, int usedPolyOrder, int usedDerivativeOrder)
	{
		// --- Input Validation ---
		if (usedDerivativeOrder > usedPolyOrder)
			throw new Exception("Savitzky-Golay: Derivative order cannot exceed polynomial order.");

		// Check if the window is wide enough to support the polynomial order
		if (usedLeft + usedRight + 1 <= usedPolyOrder)
			throw new Exception("Savitzky-Golay: Window size (left + right + 1) must be strictly greater than polynomial order.");

		var h = new float[usedLeft + usedRight + 1];

		// --- 1. Setup and Solve Matrix ---
		var jMatrix = CreateMatrix.Dense<double>(usedPolyOrder + 1, usedPolyOrder + 1);

		// --- 2. Populate the J-Matrix using Power Sums ---
		
		for (var index = 0; index <= usedPolyOrder * 2; index++)
		{
			// Start with identity: x^0 summed for the center point is 1.0
			var window_sum = (index == 0) ? 1.0 : 0.0;

			// Add horizon part for right window (x = 1 to usedRight)
			for (var index2 = 1; index2 <= usedRight; index2++)
				window_sum += Math.Pow(index2, index);

			// Add horizon part for left window (x = -1 to -usedLeft)
			for (var index2 = 1; index2 <= usedLeft; index2++)
				window_sum += Math.Pow(-index2, index);

			// Power sum index fills every entry with row + column = index; capping the offset at
			// min(index, 2p - index) keeps both in 0 .. p, e.g. p = 2, index = 3 fills [1, 2] and
			// [2, 1].
			var starting_point = Math.Min(index, 2 * usedPolyOrder - index);

			for (var index2 = -starting_point; index2 <= starting_point; index2 += 2)
			{
				var r = (index + index2) / 2;
				var c = (index - index2) / 2;
				jMatrix[r, c] = window_sum;
			}
		}

		// --- 3. Solve J*a = J_div. ---

		var jDivMatrix = CreateMatrix.Dense<double>(usedPolyOrder + 1, 1); // A column vector of zeros.
		jDivMatrix[usedDerivativeOrder, 0] = 1.0;            // Set the element corresponding to the derivative order to 1.
		var solvedMatrix = jMatrix.Solve(jDivMatrix);					// Calculate the coefficients. The solution vector 'a' contains the filter weights for the center point.


		// --- 4. Calculate Convolution Kernel h ---
		var index1 = -usedLeft;
		var executionIndex = 0;

		while(index1 <= usedRight)
		{
			// hr holds x^k for the current k while mh sums the polynomial.
			var mh = solvedMatrix[0, 0];
			var hr = index1;
			for (var index2 = 1; index2 <= usedPolyOrder; index2++)
			{
				mh += solvedMatrix[index2, 0] * hr;
				hr *= index1;
			}

			// For usedLeft = usedRight = 1, order 1, derivative 0: J = [[3, 0], [0, 2]], a = [1/3,
			// 0], so h = [1/3, 1/3, 1/3].
			h[executionIndex] = (float)mh;

			index1++;
			executionIndex += 1;
		}

		return h;
	}
}
