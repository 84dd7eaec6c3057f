/*
 * Base class for motors driven over a serial link by ComMotorCommands. Initialize requires
 * SerialPort and defaults BaudRate to 115200 and MotorAddress to 1; subclasses copy these into
 * Motor. Move checks the mode and direction, sends position type, direction and steps, and starts
 * the profile under a lock. It then blocks, polling every 100 ms until the motor is ready, reports
 * an error, or Stop or Dispose signals the event. IsRunning refuses overlapping moves, and
 * subclasses supply the step conversion and the homing checks.
 */
using System;
using System.Diagnostics;
using System.Threading;
using CommandsPD4I;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Motors;
using Jallavia.Hardware.Device.Util;
using Time = Jallavia.Hardware.Device.Util.Time;

namespace Jallavia.Hardware.Jallavia;

public abstract class Smci : MotorDriver
{
   /// <summary>
   /// Sent as an int to SetPositionType, so these values are what the driver receives.
   /// </summary>
   public enum PositionType
   {
      Relative = 1,
      Absolute = 2,
      Homing = 4,
      NotSupported = -1
   }

   /// <summary>
   /// Left is 0 and Right is 1; these ints go to SetDirection.
   /// </summary>
   public enum DriverDirection
   {
      Left,
      Right,
      NotSupported = -1
   }

   public enum RampType
   {
      /// <summary>
      /// 0: trapezoidal acceleration (constant acceleration and deceleration).
      /// Lowest mechanical resonance vibration.
      /// Recommended for standard applications.
      /// </summary>
      Trapezoidal = 0,

      /// <summary>
      /// 1: sinusoidal acceleration and brake ramps.
      /// Mechanical resonance vibration.
      /// </summary>
      Sinusoidal = 1,

      /// <summary>
      /// 2: asymmetric “jerk-free” ramp.
      /// Useful to avoid mechanical resonance vibration.
      /// Please note that the effective frequency can be limited by the two ramp steepnesses.
      /// Alternative mode is “D: S-shaped ramp compliant with ISO 16484-5”.
      /// </summary>
      JerkFree = 2,
   }

   protected readonly ComMotorCommands Motor;
   /// <summary>
   /// Set by Stop and Dispose so a waiting Move returns before the motor reports ready.
   /// </summary>
   private readonly AutoResetEvent _resetEvent;
   /// <summary>
   /// Guards the check and update of IsRunning in Move and DetectRunFinished.
   /// </summary>
   private readonly object _moveLock;

   public int SerialPort { protected get; set; }
   public int BaudRate { protected get; set; }
   public int MotorAddress { protected get; set; }

   public MotorDriver Handle { get; }

   protected Smci()
   {
      Motor = new ComMotorCommands();
      _resetEvent = new AutoResetEvent(false);
      Direction = default;
      _moveLock = new object();
      Handle = this;
   }

   /// <summary>
   /// Run comes from the old SMCI class and should be investigated if needed anymore.
   /// </summary>
   public void Run() { }

   /// <summary>
   /// Setting the event releases any Move still blocked in DetectRunFinished.
   /// </summary>
   public override void Dispose()
   {
      //We do not abort the motor here as we leave the vertical motor in the same position.
      _resetEvent.Set();
      base.Dispose();
   }
   protected abstract void VerifyHoming(PositionType posType, DriverDirection driverDir);

   public virtual float Speed => 1f;
   public override float Position => Motor.GetPosition();

   public override void Move(float destination, MotorDriveMode driveMode, MotorDirection direction, float speed, Time timeout)
   {
      lock (_moveLock)
      {
         if (IsRunning)
         {
            throw new InvalidOperationException("The motor is already running!");
         }
         Debug.WriteLine($"[{GetType().Name}] MoveTo {destination} with speed: {speed}");

         var posType = GetPositionType(driveMode);
         if (posType == PositionType.NotSupported)
         {
            throw new InvalidOperationException("The specified drive mode is not supported");
         }

         var driverDir = GetDirection(direction);
         if (driverDir == DriverDirection.NotSupported)
         {
            throw new InvalidOperationException("The specified direction is not supported");
         }

         // Runs before any command is sent, so a rejected homing leaves the driver untouched.
         VerifyHoming(posType, driverDir);

         if (!Motor.SetPositionType((int)posType))
         {
            throw CreateMotorException("Set position returned false");
         }

         if (!Motor.SetDirection((int)driverDir))
         {
            throw CreateMotorException("Set direction returned false");
         }

         if (!Motor.SetSteps(StepsRequired(destination)))
         {
            throw CreateMotorException("Set steps returned false");
         }

         // Cleared before starting, so a signal left by an earlier Stop cannot end this wait at
         // once.
         _resetEvent.Reset();
         if (!Motor.StartTravelProfile())
         {
            throw new Exception("Could not start travel profile");
         }

         // Set only after the profile starts; a failure above leaves IsRunning false.
         Direction = direction;
         IsRunning = true;
      }

      // The wait runs outside the lock, so a second Move meanwhile sees IsRunning and throws
      // instead of blocking.
      DetectRunFinished();
   }

   /// <summary>
   /// Reading the driver's error text may itself throw, in which case "None" is reported.
   /// </summary>
   private Exception CreateMotorException(string message)
   {
      string errorMessage;
      try
      {
         errorMessage = Motor.ErrorMessageString;
      }
      catch
      {
         errorMessage = "None";
      }
      return new Exception($"SMCI: {message}\nMotor driver error: {errorMessage}");
   }

   private void DetectRunFinished()
   {
      try
      {
         // A signalled event returns true and leaves the loop without an exception; each 100 ms
         // timeout checks for an error and then for readiness.
         while (!_resetEvent.WaitOne(100))
         {
            if (Motor.ErrorFlag)
            {
               throw CreateMotorException("Motor returned an error during movement.");
            }
            if (Motor.IsMotorReady())
            {
               Debug.WriteLine($"[{GetType().Name}] reached endpoint {Motor.GetPosition()}");
               return;
            }
         }
      }
      finally
      {
         // Runs on every exit (ready, stopped or error), so IsRunning never stays set.
         lock (_moveLock)
         {
            IsRunning = false;
         }
      }
   }

   /// <summary>
   /// One step per unit, truncated, so 2.7 becomes 2.
   /// </summary>
   protected virtual int StepsRequired(float mm) => (int)mm;
   private static DriverDirection GetDirection(MotorDirection direction)
   {
      switch (direction)
      {
         case MotorDirection.Right:
            return DriverDirection.Right;
         case MotorDirection.Left:
            return DriverDirection.Left;
         default:
            return DriverDirection.NotSupported;
      }
   }

   protected virtual PositionType GetPositionType(MotorDriveMode driveMode)
   {
      switch (driveMode)
      {
         case MotorDriveMode.Relative:
            return PositionType.Relative;
         case MotorDriveMode.Homing:
            return PositionType.Homing;
         case MotorDriveMode.AbsoluteMove:
            return PositionType.Absolute;
         default:
            return PositionType.NotSupported;
      }
   }

   /// <summary>
   /// Quick-stops the profile and releases a waiting Move; the result is the quick stop's return
   /// value.
   /// </summary>
   public override bool Stop(bool stopDemo = true)
   {
      base.Stop(stopDemo);
      Debug.WriteLine($"[{GetType().Name}] Stop");
      var result = Motor.QuickStopTravelProfile();
      _resetEvent.Set();
      return result;
   }

   public override void Initialize(CommandArgs arguments)
   {
      // -1 means the argument is missing, and a serial port is required; the defaults below use
      // the same value.
      var serialPort = arguments.GetValue("SerialPort", -1);
      if (serialPort == -1)
      {
         throw new Exception("SMCI error: Argument SerialPort was not correctly set.");
      }

      SerialPort = serialPort;

      var baudRate = arguments.GetValue("BaudRate", -1);
      BaudRate = baudRate != -1 ? baudRate : 115200;

      var motorAddress = arguments.GetValue("MotorAddress", -1);
      MotorAddress = motorAddress == -1 ? 1 : motorAddress;
   }
}
