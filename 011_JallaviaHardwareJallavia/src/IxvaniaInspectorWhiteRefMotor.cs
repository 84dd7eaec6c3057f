/*
 * Configures the white-reference motor on the Smci base. It resets the driver's settings, requires
 * step mode 1 to be accepted, and loads a trapezoidal profile (ramp type 0) with a top frequency
 * of 1200. Positions and distances convert at 200 steps per millimetre, and homing is allowed in
 * both directions.
 */
using System;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Motors;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Hardware.Jallavia;

public class IxvaniaInspectorWhiteRefMotor : Smci
{
   public override void Initialize(CommandArgs arguments)
   {
      base.Initialize(arguments);
      Motor.SelectedPort = $"COM{SerialPort}";
      Motor.Baudrate = BaudRate;
      Motor.MotorAddresse = MotorAddress;
      // Comes before the profile calls, so every value written below lands after the reset.
      Motor.ResetAllSettings();
      Motor.SetPositionType((int) PositionType.Relative);

      // Only this call's result is checked; a false return stops initialization with an exception.
      if (!Motor.SetStepMode(1))
      {
         throw new Exception("SMCI error: Setting StepMode.");
      }

      Motor.SetRampType(0);
      Motor.SetRamp(25);
      Motor.SetJerk(1);
      Motor.SetBrakeRamp(0);
      Motor.SetBrakeJerk(0);
      Motor.SetBreak(0);
      Motor.SetRepeat(1);
      Motor.SetMaxFrequency(1200);
   }

   public override float Position => Motor.GetPosition() / 200f;
   public override float Speed => 5;

   /// <summary>
   /// The body is empty, so every combination of position type and direction passes.
   /// </summary>
   protected override void VerifyHoming(PositionType posType, DriverDirection driverDir)
   {
   }

   protected override int StepsRequired(float mm) => (int)(mm * 200f);
}
