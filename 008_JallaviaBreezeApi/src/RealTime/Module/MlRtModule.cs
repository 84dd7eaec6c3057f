/*
 * Holds no state and nothing but an empty CleanUp.
 */
#nullable enable

using Microsoft.ML;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.Util.Matrix;
using Microsoft.ML.Data;

namespace Jallavia.Breeze.Api.RealTime.Module;

public class MlRtModule
{
	public void CleanUp()
	{
	}
}
