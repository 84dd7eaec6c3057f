/*
 * Wraps .NET garbage-collector controls. StartNoGcCollectionZone tries to enter a no-GC region and
 * returns a NoGcZone that ends the region on Dispose. ForceGC runs a full collection. Failures are
 * logged at debug level instead of thrown, so callers read HasNoGcRegion to learn whether the
 * region started.
 */
using System;
using System.Runtime;

namespace Jallavia.Breeze.Api.Util
{
	public static class GCUtil
	{
		private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

		public static NoGcZone StartNoGcCollectionZone(long bytes)
		{
			var returnValue = new NoGcZone();

			if (bytes <= 0)
			{
				Logger.Debug("Non zero bytes are required.");
				return returnValue;
			}

			// Start No GC Region
			try
			{
				// The true argument forbids a full blocking collection to free the requested
				// budget, so the call can return false and leave HasNoGcRegion false.
				returnValue.HasNoGcRegion = GC.TryStartNoGCRegion(bytes, true);
			}
			catch (InvalidOperationException)
			{
				Logger.Debug("The process is already in no GC region latency mode");
			}
			catch (Exception e)
			{
				Logger.Debug(e, "No GC region could not be created");
			}
			return returnValue;
		}

		public static void ForceGC()
		{
			GC.Collect();
			GC.WaitForPendingFinalizers();
			// The second pass reclaims objects whose finalizers ran during the wait.
			GC.Collect();
		}

		public class NoGcZone : IDisposable
		{
			public bool HasNoGcRegion { get; set; }

			private void EndNoGcCollectionZone()
			{
				// The latency-mode check skips ending a region the runtime has already left.
				if (HasNoGcRegion && GCSettings.LatencyMode == GCLatencyMode.NoGCRegion)
				{
					// End No GC Region
					try
					{
						GC.EndNoGCRegion();
					}
					catch (InvalidOperationException e)
					{
						Logger.Debug(e, "The process is already in no GC region latency mode");
					}
				}

				HasNoGcRegion = false;
			}

			public void Dispose()
			{
				EndNoGcCollectionZone();
			}
		}
	}
}
