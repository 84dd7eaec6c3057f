/*
 * Reports how much the collected managed heap grew between construction and Stop, and formats the
 * difference as a scaled unit string.
 */
using System.Globalization;

namespace Jallavia.Breeze.Api.Util.Performance;

/// <summary>
/// Measure memory consumption
/// </summary>
public class MemoryLogger
{
	private readonly long _memoryBefore;

	/// <summary>
	/// Constructor
	/// </summary>
	public MemoryLogger()
	{
		GCUtil.ForceGC();
		_memoryBefore = GC.GetTotalMemory(true);
	}

	public string Stop()
	{
		return "Memory Used: " + FormatBytes(GC.GetTotalMemory(true) - _memoryBefore);
	}

	public void StopAndPrint()
	{
		Console.WriteLine("Done (" + Stop() +")");
	}

	/// <summary>
	/// Walks the units from GB down, dividing the divisor by 1024 at each step, and uses the first
	/// unit the value reaches: 1536 gives "1.5 KB", while zero or negative input falls through to
	/// "0 bytes".
	/// </summary>
	public static string FormatBytes(long bytes)
	{
		string[] strArray = ["GB", "MB", "KB", "bytes"];
		var num = (long)Math.Pow(1024.0, strArray.Length - 1);
		foreach (var str in strArray)
		{
			if (bytes >= num)
				return Decimal.Divide(bytes, num).ToString("##.##", CultureInfo.InvariantCulture) + " " + str;
			num /= 1024L;
		}
		return "0 bytes";
	}
}
