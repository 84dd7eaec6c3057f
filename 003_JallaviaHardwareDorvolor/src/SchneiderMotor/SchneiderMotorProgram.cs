/*
 * Builds the motor chip's stored programs as text and loads them over a SchneiderMotorPort. Each
 * program is a ';'-separated list of commands that opens with Pg's "PG n;" and closes with "PG".
 * ProgramDevice sends "FD", the variable setup and every program, one line at a time with pauses,
 * then sends "S". IsProgrammed asks the chip to print its stored UM value and caches whether it
 * equals expectedProgramVersion. Exe builds the "EX n" command that SchneiderMotor sends to start
 * a stored program.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Jallavia.Hardware.Device.Util;
using static Jallavia.Hardware.Device.Util.Time;

namespace Jallavia.Hardware.Dorvolor.SchneiderMotor
{
  /// <summary>
  /// Possible IPOS states in SchneiderMotor program.
  /// 
  /// See Schneider Motor programming guide for a explanation:
  /// https://www.schneider-electric.se/sv/product/AD3-562-000/mac_191/webdesign/documents/Support_5634/Motor_for_stepper_motor/mac191_scemotion_servo_manual_se.pdf
  /// </summary>
  public class SchneiderMotorProgram
  {
    /// <summary>
    /// Each value is both the address Pg stores a program at and the number Exe starts, so changing
    /// one moves both.
    /// </summary>
    public enum Program
    {
      FindLengdth = 100, Homing = 300, Scan = 500, G1 = 560, G2 = 600, WhiteReference = 700, Focus = 750, SamplePositon = 800, DemoMode = 900
    }

    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

    private readonly Regex versionRegex;
    /// <summary>
    /// SetupVariables writes this into UM; changing it makes IsProgrammed false on chips holding
    /// the old value, so ReprogramIfNeeded reprograms them.
    /// </summary>
    private readonly static string expectedProgramVersion = "5";
    /// <summary>
    /// Null until the first query, then cached, false included, for the life of this instance.
    /// </summary>
    private bool? programmed;
    private readonly SchneiderMotorPort serialPort;

    public SchneiderMotorProgram(SchneiderMotorPort serialPort)
    {
      // Captures a single digit after the "Jallavia version:" text, matching the one-character
      // expectedProgramVersion.
      versionRegex = new Regex("Jallavia version:.{1,3}(?<Version>\\d)", RegexOptions.Compiled);
      this.serialPort = serialPort;
    }

    public bool IsProgrammed()
    {
      if (!programmed.HasValue)
      {
        serialPort.SendCommand("PR ER");
        // A reply "Jallavia version: 5" matches: one space, then digit 5. The echo of this command
        // does not match, because after the colon no run of one to three characters is followed by
        // a digit.
        programmed = serialPort.SendAndAwaitLine("PR \"Jallavia version: \"UM", (line) =>
        {
          var match = versionRegex.Match(line);
          return match.Success && string.Equals(match.Groups["Version"].Value, expectedProgramVersion);
        }, new Seconds(5));
      }
      return programmed.Value;
    }

    /// <summary>
    /// Programs the motor.
    /// </summary>
    public void ProgramDevice(IBreezeProgress? pManager, int switchPolarity, int im, int acceleration, int motorRunCurrent, int motorHoldingCurrent)
    {
      // "FD" goes first, ahead of the variables and every program.
      var programs = new List<string>(){ "FD",
            SetupVariables(switchPolarity, im, acceleration, motorRunCurrent, motorHoldingCurrent),
            ProgramFindLength(),
            ProgramHoming(),
            ProgramScan(),
            ProgramScanG1(),
            ProgramScanG2(),
            ProgramWhiteReference(),
            ProgramFocus(),
            ProgramSamplePosition(),
            ProgramDemoMode()
        };
      pManager!.InfoText = "Programming motor";
      pManager.SetMaximumAndReset(programs.Count);
      foreach (var program in programs)
      {
        // Each ';'-separated piece is sent as its own command, so no command text can itself
        // contain ';'.
        foreach (var line in program.Split(";"))
        {
          // An abort returns here without sending "S".
          if (pManager.IsAborted()) return;
          Logger.Trace(line);
          serialPort.SendCommand(line);
          ThreadUtil.Sleep(100);
        }

        ThreadUtil.Sleep(1000);
        pManager.IncStep();
      }

      Logger.Debug("Saving programming");
      // Any line containing "S" ends the wait, an echo of the command included.
      serialPort.SendAndAwaitLineOrThrow("S", (l) => l.Contains("S"), SchneiderMotor.DefaultTimeout, "Command timed out");
      pManager.SetIndeterminate(true);
    }

    /// <summary>
    /// Sets variables in Motor IPOS chip. Each other state uses their own variables that this state sets.
    /// </summary>
    private string SetupVariables(int switchPolarity, int im, int acceleration,
        int motorRunCurrent, int motorHoldingCurrent)
    {
      // The VA lines create the variables that SchneiderMotor overwrites before each move, such as
      // PA, P1 to P3, PB, V1 to V5, FO, SP and WH; e.g. acceleration 1000 gives "A = 1000;D =
      // 1000".
      return "RC = 80;HC = 100;A = " + acceleration.ToString() + ";D = " + acceleration.ToString()
          + ";MS = 256;RC = " + motorRunCurrent.ToString() + ";HC = " + motorHoldingCurrent.ToString()
          + ";S1 = 2, " + switchPolarity.ToString() + ";S2 = 3, " + switchPolarity.ToString() + ";LM = 5;VA UM = " + expectedProgramVersion + ";VA V1 = 200000;VA V2 = 150000;VA V3 = 100000;VA V4 = 30000;VA V5 = 15000"
          + ";VA IM = " + im.ToString() + ";VA PA = -200000;VA P1 = -400000;VA P2 = -500000;VA P3 = -600000;VA P4 = -700000;VA PB = -900000;VA PX = -900000;VA PZ = 0;VA FO = 0;VA SP = 0;VA WH = 0";
    }

    private string ProgramFindLength()
    {
      // Stores the result in PZ, which FindLength reads with "PR PZ", and prints "FINDLENGTH", the
      // line FindLength waits for.
      return Pg(Program.FindLengdth) + "LB SI;VM = V3;VI = V3 / 50;P = 0;SL - V3 * IM;H;MR 10000 * IM;H;PR \"at home\"" +
          ";P = 0;LM = 5;SL V3 * IM;H;MR - 10000 * IM;H;PZ = P;LM = 1;VM = V1;MA 0;H;DI = 1;S;PR \"FINDLENGTH\";E;PG";
    }

    private string ProgramHoming()
    {
      return Pg(Program.Homing) + "LB SU;VM = V3;P = 0;SL -V3 * IM;H;MR 10000 * IM;H;P = 0;PR \"HOMING\";E;PG";
    }

    private string ProgramScan()
    {
      // Label F1 is what RunScan starts with "EX F1"; the program number is not used for that.
      return Pg(Program.Scan) + "LB F1;VI = V1 / 50;VM = V1;MA PA;H;VM = V2;TP = P1, G1;TE = 2;MA P3;E;PG";
    }

    private string ProgramScanG1()
    {
      // Prints "P1", which RunScan turns into its scan-started callback.
      return Pg(Program.G1) + "LB G1;PR \"P1\";TP = P2, G2;TE = 2;E;PG";
    }

    private string ProgramScanG2()
    {
      // Prints "P2" for the scan-finished callback, then "PB", the line that ends RunScan's wait.
      return Pg(Program.G2) + "LB G2;PR \"P2\";VM = V1;H;MA PB;H;PR \"PB\";E;PG";
    }

    private string ProgramWhiteReference()
    {
      // Moves to WH, which EnterWhiteRefState sets just before starting this program, and then
      // prints "WHITE".
      return Pg(Program.WhiteReference) + "VM=V4;VI=V5;MA WH;H;PR \"WHITE\";E;PG";
    }

    private string ProgramFocus()
    {
      return Pg(Program.Focus) + "VM=V4;VI=V5;MA FO;H;PR \"FOCUS\";E;PG";
    }

    private string ProgramSamplePosition()
    {
      return Pg(Program.SamplePositon) + "VM=V4;VI=V5;MA SP;H;PR \"SAMPLE\";E;PG";
    }

    /// <summary>
    /// Demo program, moves back and forth between PA and P3 like the scan program.
    /// </summary>
    private string ProgramDemoMode()
    {
      // Started by "EX DM"; RunDemo does not read any of its output and waits until Stop sets its
      // flag.
      return Pg(Program.DemoMode) + "LB DM;VI = V1 / 50;VM = V1;MA PA;H;VM = V2;LB aa;MA P3;H;MA PA;H;BR aa;E;PG";
    }

    /// <summary>
    /// Pg(Program.Homing) gives "PG 300;", while Exe(Program.Homing) gives "EX 300".
    /// </summary>
    public static string Pg(Program line)
    {
      return "PG " + ((int)line).ToString() + ";";
    }

    public static string Exe(Program line)
    {
      return "EX " + ((int)line).ToString();
    }
  }
}
