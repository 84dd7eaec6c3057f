#nullable enable

using Jallavia.Breeze.Api.Util.Matrix;
using Microsoft.Win32.SafeHandles;
using Jallavia.Breeze.Api.DataHandler.Interfaces;
using Jallavia.Breeze.Api.Entry.Encryption;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.Util;

namespace Jallavia.Breeze.Api.RealTime.Module;

public class SnvRtModule : IRtModule
{
	public void CleanUp()
	{
	}

	public override string ToString() => "SNV";
}
