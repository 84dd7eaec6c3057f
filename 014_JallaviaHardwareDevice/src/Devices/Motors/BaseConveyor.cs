/*
 * Runs a belt conveyor through the subclass hooks RunBelt and StopBelt. Move starts the belt and,
 * outside continuous mode, blocks for the travel time and then stops it. On any exception Move
 * stops the belt and rethrows. Scan builds on Move and fires the dto's start and finish callbacks
 * around the scan travel.
 */
using System;
using Newtonsoft.Json;
using NLog;
using Jallavia.Hardware.Device.Util;
using ThreadState = System.Threading.ThreadState;

namespace Jallavia.Hardware.Device.Devices.Motors
{
	/// <summary>
	/// A base class for conveyors with a MotorDriver
	/// </summary>
	public abstract class BaseConveyor : MotorDriver
	{
		protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Depict the time in milliseconds after which the acceleration should be turned on.
		/// </summary>
		protected virtual double Acceleration => 0;  // currently no acceleration

		protected abstract void RunBelt(double velocity);

		protected abstract void StopBelt();

		protected virtual int StopDelayForSpeed(float speed)
		{
			return 0;
		}

		public override void Move(float destination, MotorDriveMode driveMode, MotorDirection direction, float speed, Time timeout)
		{
			// IsRunning is set before RunBelt, so a second Move is refused while this one is
			// active.
			if (IsRunning) { throw new Exception("Conveyor already running"); }
			IsRunning = true;

			try
			{
				RunBelt(speed);
				if (driveMode != MotorDriveMode.Continuous)
				{
					// Travel time is distance over speed. For example, destination -500 at speed
					// 250 gives 2000 ms, since the sign is ignored.
					int millisecondsDelay = (int)(1000*Math.Abs(destination)/speed);
					if (millisecondsDelay > 0) { ThreadUtil.Sleep(millisecondsDelay); }
					Stop(false);
				}
			}
			catch
			{
				Stop(true);
				throw;
			}
		}

		public override string Scan(ScanDto dto)
		{
			if (dto.Mode.Equals("Continous") || dto.Mode.Equals("Continuous"))
			{
				dto.OnScanStarted();
				Move(0, MotorDriveMode.Continuous, Direction, dto.Speed, dto.Timeout);
			}
			else
			{
				// The positioning move runs at MovementSpeed before OnScanStarted, so it is not
				// counted as scan travel.
				if (dto.StartLocation != 0)
				{
					Move(dto.StartLocation, MotorDriveMode.Relative, Direction, dto.MovementSpeed, dto.Timeout);
				}

				dto.OnScanStarted();

				Move(dto.LengthWithMargin, MotorDriveMode.Relative, Direction, dto.Speed, dto.Timeout);
			}

			dto.OnScanFinished();

			return string.Empty;
		}

		public override bool Stop(bool stopDemo = true)
		{
			base.Stop(stopDemo);
			StopBelt();

			return true;
		}
	}
}
