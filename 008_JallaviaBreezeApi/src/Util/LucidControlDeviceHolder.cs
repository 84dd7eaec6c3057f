/*
 * Process-wide lazy singleton that keeps one opened LucidControl device per COM port string.
 * Devices are created and opened on first request, then reused; closing removes the port's entry,
 * so the next request opens a new device.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using NLog;

namespace Jallavia.Breeze.Api.Util
{
	public sealed class LucidControlDeviceHolder
	{
		private readonly ConcurrentDictionary<string, lucidio.LucidControl> _devices = new();
		
		private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();
		private static readonly Lazy<LucidControlDeviceHolder> Lazy = new(() => new LucidControlDeviceHolder(),
			LazyThreadSafetyMode.ExecutionAndPublication);

		public static LucidControlDeviceHolder Instance
		{
			get { return Lazy.Value; }
		}

		private LucidControlDeviceHolder()
		{

		}


		public lucidio.LucidControl GetDevice(string comPort, bool isDigital)
		{
			return _devices.GetOrAdd(comPort, comPortKey =>
			{
                // isDigital picks DO4 over AO4 only when the port has no cached device; later
                // calls return the stored device whatever flag they pass.
                lucidio.LucidControl device = !isDigital ? new lucidio.LucidControlAO4(comPortKey) : new lucidio.LucidControlDO4(comPortKey);
                device.Open();
				return device;
			});
		}

		public void CloseDeviceOnPort(string comPort)
		{
			// Removal happens before Close, so a failed close is only logged and the port can
			// still be reopened.
			if (_devices.TryRemove(comPort, out var device))
			{
				try
				{
					device.Close();
				}
				catch (Exception e)
				{
					Logger.Warn(e, "Failed to close device on COM=" + comPort);
				}
			}
		}
	}
}
