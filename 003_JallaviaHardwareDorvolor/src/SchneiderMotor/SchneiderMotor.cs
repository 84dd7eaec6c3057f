using System;
using Jallavia.Hardware.Device.Devices.Serial;
using Jallavia.Hardware.Device.Util;
using static Jallavia.Hardware.Device.Util.Time;
using Jallavia.Breeze.Api.Util;

namespace Jallavia.Hardware.Dorvolor.SchneiderMotor
{
  /// <summary>
  /// Controls motor and motor program on Schneider IPOS chip. Communication done via serial port.
  /// 
  /// See Schneider Motor programming guide for a explanation and a reference guide:
  /// https://www.schneider-electric.se/sv/product/AD3-562-000/mac_191/webdesign/documents/Support_5634/Motor_for_stepper_motor/mac191_scemotion_servo_manual_se.pdf
  /// 
  /// At the time of writing, motors on Dorvolor can be found at https://www.schneider-electric.se/sv/product/AD3-562-000/MAC_191
  /// </summary>
  public class SchneiderMotor
  {
    public static readonly Seconds DefaultTimeout = new Seconds(30);
    public static readonly Seconds HomingTimeout = new Seconds(90);

    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

    private SchneiderMotorPort? _serialPort;
    private bool _stopped;

    /// <summary>
    /// Connects to serial port, if not exception is raised, auto connect supported.
    /// 
    /// pManager allows checking for if progress dialog has aborted operation.
    /// </summary>
    public ComPort Connect(IBreezeProgress? pManager, ComPort port)
    {
      if (port.IsAuto)
      {
        _serialPort = AutoConnectToSerialPort(pManager);
        if (_serialPort == null)
          throw new Exception("Failed to find motor by auto detecting com port");
        return _serialPort.GetPort();
      }

      _serialPort = new SchneiderMotorPort(port);
      return port;
    }

    /// <summary>
    /// Tries to connect to every serial port until one works.
    /// 
    /// Each connection attempt sends a command and waits for any reply from the chip.
    /// Without a reply it closes the serial port and tries the next.
    /// </summary>
    private static SchneiderMotorPort? AutoConnectToSerialPort(IBreezeProgress? pManager)
    {
      foreach (var port in ComPort.GetAvailablePorts())
      {
        if (pManager != null)
        {
          pManager.InfoText = $"Attempting to connect to port: {port} ...";
          // Aborting throws, which ends the whole port search, not just this port.
          if (pManager.IsAborted()) throw new Exception();
        }
        try
        {
          var serialPort = new SchneiderMotorPort(port);
          if (serialPort.DetectMotor())
          {
            return serialPort;
          }
          // A port that gave no reply is closed before trying the next one.
          serialPort.Close();
        }
        catch (UnauthorizedAccessException)
        {
          // The port is already in use, skip
        }
      }
      return null;
    }

    /// <summary>
    /// Closes serial port.
    /// </summary>
    public void Disconnect()
    {
      if (_serialPort != null)
      {
        Stop();
        _serialPort.Close();
      }
    }

    /// <summary>
    /// Programs the Motor IPOS chip when it does not hold the expected program version, or when forced.
    /// </summary>
    public void ReprogramIfNeeded(IBreezeProgress? pManager, int switchPolarity, int im, int acceleration,
        int motorRunCurrent, int motorHoldingCurrent, bool forceReprogram)
    {
      var program = new SchneiderMotorProgram(_serialPort!);
      // IsProgrammed asks the chip for its program version. Reprogramming happens only on a
      // mismatch or when forced.
      if (forceReprogram || !program.IsProgrammed())
        program.ProgramDevice(pManager, switchPolarity, im, acceleration, motorRunCurrent, motorHoldingCurrent);
    }

    /// <summary>
    /// Finds the travel length of the gantry. In millimeter.
    /// </summary>
    public int FindLength(float maxSpeed, double trayStepsPerMillimeter)
    {
      var length = 0;
      ClearErrorAndSetSpeed(maxSpeed, trayStepsPerMillimeter);
      _serialPort!.SendAndAwaitProgramOrThrow(SchneiderMotorProgram.Program.FindLengdth,
          (line) => line.Contains("FINDLENGTH"), new Minutes(1), "Failed to find length, operation timed out");
      var variableValue = GetVariable("PZ");
      if (DataFormat.IsNumber(variableValue))
        length = (int)Math.Abs(DataFormat.ToNumber(variableValue) / trayStepsPerMillimeter);
      return length;
    }

    /// <summary>
    /// Just wraps the "PR" command, so called 'getters' or 'print" command in Schneider IPOS.
    /// The chip echoes the command, then prints the value on a line of its own.
    /// </summary>
    private string? GetVariable(string variable)
    {
      string? value = null;
      var echoed = false;
      _serialPort!.SendAndAwaitLineOrThrow("PR " + variable, (line) =>
          {
            if (line.Contains("PR " + variable))
            {
              echoed = true;
              return false;
            }
            if (!echoed) return false;
            value = line.Trim();
            return true;
          }, new Seconds(5), "Failed to get variable " + variable + ", operation timed out");
      return value;
    }

    /// <summary>
    /// Does the same as find length, but uses the 'HOMING' state of IPOS instead.
    /// 
    /// Sets position on Belt-motor back to 0.
    /// </summary>
    public void PerformHoming(float maxSpeed, double trayStepsPerMillimeter)
    {
      ClearErrorAndSetSpeed(maxSpeed, trayStepsPerMillimeter);
      _serialPort!.SendAndAwaitProgramOrThrow(SchneiderMotorProgram.Program.Homing,
          (line) => line.Contains("HOMING"), HomingTimeout, "Failed to perform homing, operation timed out");
      // Homing sets the chip position to 0, so the stored position in millimeters follows it.
      Position = 0;
    }

    /// <summary>
    /// Camera uses IPOS 'FOCUS' state to move to this location. Not used during scanning at least
    /// not the current implementation.
    /// </summary>
    public void EnterFocusState(float maxSpeed, int focusLocation, double trayStepsPerMillimeter)
    {
      ClearErrorAndSetSpeed(maxSpeed, trayStepsPerMillimeter);
      // Millimeters are turned into negative steps. Example: 120 mm at 100 steps/mm gives
      // FO=-12000.
      _serialPort!.SendCommand($"FO={(int)(-focusLocation * trayStepsPerMillimeter)}");
      _serialPort.SendAndAwaitProgramOrThrow(SchneiderMotorProgram.Program.Focus,
          (line) => line.Contains("FOCUS"), DefaultTimeout, "Failed to move to focus, operation timed out");
      Position = focusLocation;
    }

    /// <summary>
    /// Camera uses IPOS 'WHITE' state to move to this location, to update white reference tile.
    /// </summary>
    public void EnterWhiteRefState(float maxSpeed, int whiteRefLocation, double trayStepsPerMillimeter)
    {
      ClearErrorAndSetSpeed(maxSpeed, trayStepsPerMillimeter);
      _serialPort!.SendCommand($"WH={(int)(-whiteRefLocation * trayStepsPerMillimeter)}");
      _serialPort.SendAndAwaitProgramOrThrow(SchneiderMotorProgram.Program.WhiteReference,
          (line) => line.Contains("WHITE"), DefaultTimeout, "Failed to move to white reference, operation timed out");
      Position = whiteRefLocation;
    }

    /// <summary>
    /// Camera uses IPOS 'SAMPLE' state to move to this location, when moving tray to above the camera,
    /// or dropping it. Uses parameter timeout instead of default value;
    /// </summary>
    public void MoveToSamplePosition(float maxSpeed, int samplePosition, double trayStepsPerMillimeter, Time timeout)
    {
      ClearErrorAndSetSpeed(maxSpeed, trayStepsPerMillimeter);
      _serialPort!.SendCommand($"SP={(int)(-samplePosition * trayStepsPerMillimeter)}");
      // Unlike the other moves, a timeout here is not raised, and Position is updated either way.
      _serialPort.SendAwaitProgram(SchneiderMotorProgram.Program.SamplePositon, (line) => line.Contains("SAMPLE"), timeout);
      Position = samplePosition;
    }

    /// <summary>
    /// Scan method uses IPOS 'SCAN' state to move to the 'scanLength' in the 'maxSpeed' motor speed value,
    /// starts at offset (cameraStartPosition) to the wanted scanLength (scanState).
    /// 
    /// MovementSpeed is when gantry is not near the sample tray, it is used to initiate camera and reset gaps
    /// between scans.
    /// </summary>
    public void RunScan(float movementSpeed, float maxSpeed, float cameraStartPosition, float scanLength,
        float desiredSpeed, double trayStepsPerMillimeter, Action onScanStarted, Action onScanFinished, Time timeout, float endPosition = -1)
    {

      // Speed is capped at maxSpeed. Example: start 50, length 200, 100 steps/mm, no end position
      // gives PA=-4000, P1=-5000, P2=-25000, PB=-24999 and P3=-26000.
      var speed = Math.Min(desiredSpeed, maxSpeed);
      var offset = 10d; // To reset gaps between scans.
      var scanStart = Math.Max(0, cameraStartPosition - offset);
      double startPosition = cameraStartPosition;
      // A start of 0 is nudged to 0.1 mm, so P1 (-10 steps at 100 steps/mm) lies past PA=0.
      if (startPosition == 0) startPosition += 0.1;
      var scanStartSteps = -scanStart * trayStepsPerMillimeter;
      var cameraFocusPositionSteps = -startPosition * trayStepsPerMillimeter;
      var scanEndStep = -(startPosition + scanLength) * trayStepsPerMillimeter;
      var endPositionSteps = endPosition >= 0 ? -endPosition * trayStepsPerMillimeter : scanEndStep + 1;
      // When PB lies before P2 (the default end of P2 + 1 step), the camera-off point is placed 10
      // mm beyond the scan end.
      var cameraOffPosition = endPositionSteps > scanEndStep ? -(startPosition + scanLength + offset) * trayStepsPerMillimeter : endPositionSteps;
      var movementSpeedSteps = movementSpeed * trayStepsPerMillimeter;
      var maxSpeedSteps = speed * trayStepsPerMillimeter;
      Logger.Debug($"Scan start {startPosition}, length {scanLength}, end {endPosition}, speed {speed}, timeout {timeout}");
      _serialPort!.SendCommand("PR ER");
      _serialPort!.SendCommand($"PA={(int)scanStartSteps}", $"PB={(int)endPositionSteps}",
          $"P1={(int)cameraFocusPositionSteps}", $"P2={(int)scanEndStep}",
          $"P3={(int)cameraOffPosition}", $"V1={(int)movementSpeedSteps}", $"V2={(int)maxSpeedSteps}");
      var onScanStartedEventRecieved = false;
      var onScanFinishedEventRecieved = false;
      _stopped = false;

      // The IPOS scan program prints "P1" at the trigger, "P2" at the scan end and "PB" when
      // parked. Each event callback fires at most once. Stop ends the wait through _stopped.
      _serialPort.SendAndAwaitLineOrThrow("EX F1", (line) =>
      {
        // Prompt lines are ignored.
        if (line.Contains('>')) return false;
        if (!onScanStartedEventRecieved && line.Contains("P1"))
        {
          onScanStartedEventRecieved = true;
          onScanStarted();
        }
        else if (!onScanFinishedEventRecieved && line.Contains("P2"))
        {
          onScanFinishedEventRecieved = true;
          onScanFinished();
        }
        else if (line.Contains("PB"))
        {
          return true;
        }
        return _stopped;
      },
          timeout, "Failed to perform scan, operation timed out (" + timeout.Compact() + ")");
      // With the default endPosition of -1, Position becomes -1.
      Position = endPosition;
    }

    /// <summary>
    /// Runs IPOS 'DEMO' mode, simulates scan movements. Similar to... RunScan.
    /// </summary>
    public void RunDemo(float movementSpeed, float maxSpeed, float cameraStartPosition,
        float scanLength, float desiredSpeed, double trayStepsPerMillimeter, Action onScanStarted, Action onScanFinished, float endPosition = -1)
    {
      var speed = Math.Min(desiredSpeed, maxSpeed);
      var offset = 10; // To reset gaps between scans.
      var scanStart = Math.Max(0, cameraStartPosition + offset);
      var scanStartSteps = -scanStart * trayStepsPerMillimeter;
      var scanEndStep = -(cameraStartPosition + scanLength) * trayStepsPerMillimeter;
      var endPositionSteps = endPosition >= 0 ? -endPosition * trayStepsPerMillimeter : scanEndStep + 1;
      var cameraOffPosition = endPositionSteps > scanEndStep ? -(cameraStartPosition + scanLength) * trayStepsPerMillimeter : endPositionSteps;
      var movementSpeedSteps = movementSpeed * trayStepsPerMillimeter;
      var maxSpeedSteps = speed * trayStepsPerMillimeter;
      _serialPort!.SendCommand("PR ER");
      _serialPort!.SendCommand($"PA={(int)scanStartSteps}", $"P3={(int)cameraOffPosition}", $"V1={(int)movementSpeedSteps}", $"V2={(int)maxSpeedSteps}");
      _stopped = false;
      onScanStarted();
      _serialPort.SendCommand("EX DM"); // Start DEMO
      // Demo moves back and forth with no end, so this only returns after Stop sets _stopped.
      ThreadUtil.AwaitOrThrow(() => { return _stopped; }, Time.Forever, "");
      onScanFinished();
      Position = endPosition;
    }

    /// <summary>
    /// Gets or sets the last position moved to (in millimeter).
    /// </summary>
    public float Position { get; set; }

    /// <summary>
    /// Stops any operation on Motor chip by sending escape.
    /// Tells the stop callback 'AwaitLineCallbackWrapper' to not expect any more messages.
    /// </summary>
    public void Stop()
    {
      _serialPort!.SendCommand("PR ER");
      // Character 27 (escape) aborts the program running on the chip.
      _serialPort!.SendCommand(((char)27).ToString());
      // Releases every pending line wait before _stopped is set.
      _serialPort!.Stop();
      _stopped = true;
    }

    /// <summary>
    /// Clears errors and sets the speed.
    /// </summary>
    private void ClearErrorAndSetSpeed(float maxSpeed, double trayStepsPerMillimeter)
    {
      _serialPort!.SendCommand("PR ER");
      _serialPort.SendCommand($"V4={(int)(maxSpeed * trayStepsPerMillimeter)}");
      // The start velocity V5 is 1/50 of the top velocity V4. Example: 100 mm/s at 100 steps/mm
      // gives V4=10000 and V5=200.
      _serialPort.SendCommand($"V5={(int)(maxSpeed * trayStepsPerMillimeter / 50)}");
    }

    public SchneiderMotorPort GetSerialPort()
    {
      return _serialPort!;
    }
  }
}
