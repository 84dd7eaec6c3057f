/*
 * Drives the height stage through the Smci base class. Initialize lets the base read the port,
 * baud rate and address, copies them into the motor command object, and then loads a fixed
 * sinusoidal ramp profile with a top frequency of 1500. Distances and positions convert at 200
 * steps per millimetre. Homing toward the right is rejected.
 */
using System.Globalization;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Hardware.Jallavia;

public class IxvaniaInspectorHeightMotor : Smci
{
   public override void Initialize(CommandArgs arguments)
   {
      // Must run first, because it fills SerialPort, BaudRate and MotorAddress, which are read
      // just below.
      base.Initialize(arguments);

      Motor.SelectedPort = $"COM{SerialPort}";
      Motor.Baudrate = BaudRate;
      Motor.MotorAddresse = MotorAddress;

      Motor.SetPositionType((int) PositionType.Relative);
      Motor.SetRampType(1); //Sinusoidal mode
      Motor.SetRamp(10); // all values in khz
      Motor.SetJerk(1);
      Motor.SetBrakeRamp(10);
      Motor.SetBrakeJerk(0);
      Motor.SetBreak(0);
      Motor.SetRepeat(1);
      Motor.SetMaxFrequency(1500);
   }

   /// <summary>
   /// Steps become millimetres at 200 per mm, so a count of 1000 reads as 5.0.
   /// </summary>
   public override float Position => Motor.GetPosition() / 200f;
   public override float Speed => 5;

   protected override void VerifyHoming(PositionType posType, DriverDirection driverDir)
   {
      if (driverDir == DriverDirection.Right && posType == PositionType.Homing)
         throw new InvalidOperationException("Cannot home in that direction; no switch!");
   }

   /// <summary>
   /// The cast truncates toward zero, so 2.504 mm gives 500.8 steps and sends 500.
   /// </summary>
   protected override int StepsRequired(float mm) => (int)(mm * 200f);
   public override void AddSpecificProperties(MetaDictionary dictionary)
   {
       // The invariant culture keeps the decimal point a dot whatever the machine locale is.
       dictionary.Add("Height", Position.ToString(CultureInfo.InvariantCulture));
   }
}
