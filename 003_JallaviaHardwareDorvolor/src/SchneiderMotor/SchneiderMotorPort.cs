/*
 * Wraps one serial port to the motor chip and turns its raw byte stream into whole lines.
 * SerialEvent runs on the port's receive thread: it buffers bytes, splits off every complete
 * '\n'-terminated line, hands each line to every registered AwaitLineCallbackWrapper, and then
 * signals resetEvent. SendCommand writes a command ending in '\r' and blocks until that signal
 * arrives, so commands go out one at a time, each waiting for a reply batch. SendAndAwaitLine
 * registers a wrapper, sends, waits on the wrapper's own event and unregisters it, while Stop
 * releases every waiter at once.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using System.Threading;
using Jallavia.Hardware.Device.Devices.Serial;
using static Jallavia.Hardware.Device.Util.Time;

namespace Jallavia.Hardware.Dorvolor.SchneiderMotor
{
  /// <summary>
  /// Port for IPOS based boards.
  /// </summary>
  public class SchneiderMotorPort
  {
    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

    private readonly SerialPort serialPort;
    private readonly ComPort comPort;
    private readonly AutoResetEvent resetEvent;
    private readonly StringBuilder dataRecivedBuffer;
    private readonly char endOfInputChar = '\n';
    private readonly char commandEnd = '\r';
    private readonly SynchronizedCollection<AwaitLineCallbackWrapper> awaitLineCallbackList = new();
    private readonly Lock _lockObject = new();

    public SchneiderMotorPort(ComPort comPort)
    {
      // 9600 baud, no parity, 8 data bits, one stop bit, ASCII; the 500 ms timeouts apply to
      // SerialPort's own blocking reads and writes.
      serialPort = new SerialPort(comPort.Name, 9600, Parity.None, 8, StopBits.One)
      {
        ReadTimeout = 500,
        WriteTimeout = 500,
        NewLine = endOfInputChar.ToString(),
        Encoding = Encoding.ASCII
      };
      serialPort.DataReceived += SerialEvent;
      if (!serialPort.IsOpen)
      {
        serialPort.Open();
      }
      resetEvent = new AutoResetEvent(false);
      dataRecivedBuffer = new StringBuilder();
      serialPort.DiscardInBuffer();
      serialPort.DiscardOutBuffer();
      this.comPort = comPort;
      Logger.Debug("Connecting to port: " + comPort.Name);
    }

    public bool DetectMotor()
    {
      try
      {
        // Any complete line within 5 s counts as a motor answering; silence gives false.
        return SendAndAwaitLine("PR ER", (line) => { return true; }, new Seconds(5));
      }
      catch (TimeoutException)
      {
        return false;
      }
    }

    public void SerialEvent(object sender, SerialDataReceivedEventArgs e)
    {
      var port = (SerialPort)sender;
      var bytesToRead = port?.BytesToRead;
      if ((bytesToRead == null) || (bytesToRead <= 0)) return;
      try
      {
        var bytes = new byte[bytesToRead.Value];
        port!.Read(bytes, 0, bytes.Length);
        dataRecivedBuffer.Append(Encoding.ASCII.GetString(bytes));
        var inputSoFar = dataRecivedBuffer.ToString();
        if (inputSoFar.Contains(endOfInputChar))
        {
          // Only text up to the last '\n' is split, and the rest stays buffered for the next
          // event; e.g. "PR ER\r\n5\r\n>" yields lines "PR ER\r" and "5\r" and leaves ">" in the
          // buffer, so callers match with Contains or Trim.
          var lastIndexOfNewline = inputSoFar.LastIndexOf(endOfInputChar);
          dataRecivedBuffer.Remove(0, lastIndexOfNewline + 1);
          var splittedInput = inputSoFar[..lastIndexOfNewline].Split(endOfInputChar, StringSplitOptions.RemoveEmptyEntries);
          foreach (var line in splittedInput)
          {
            Logger.Trace("Read line: " + line);
            // Callbacks run on the serial event thread. Every registered waiter sees every line.
            // The list's own lock, which Add and Remove take, holds off changes during the loop.
            lock (awaitLineCallbackList.SyncRoot)
            {
              foreach (var awaitLineCallback in awaitLineCallbackList)
              {
                awaitLineCallback.HandleMessage(line);
              }
            }
          }
          // Set once per batch that held a newline; an AutoResetEvent set while nobody waits stays
          // signalled until the next WaitOne takes it.
          resetEvent.Set();
        }
      }
      catch (Exception ex)
      {
        Logger.Warn(ex);
      }
    }

    internal Device.Devices.Serial.ComPort GetPort()
    {
      return comPort;
    }

    private void SendCommand(string command)
    {
      // The lock keeps two callers from interleaving a write with the wait for its reply.
      using (_lockObject.EnterScope())
      {
        var bytes = Encoding.ASCII.GetBytes(command + commandEnd);
        serialPort.Write(bytes, 0, bytes.Length);
        // A missing reply is only logged; the caller carries on as if the command was answered.
        if (!resetEvent.WaitOne(TimeSpan.FromSeconds(10)))
        {
          Logger.Warn("Wait for command response echo timed out");
        }
      }
    }

    /// <summary>
    /// Sends multiple commands separated by lines.
    /// </summary>
    public void SendCommand(params string[] commands)
    {
      foreach (var command in commands)
      {
        SendCommand(command);
      }
    }

    public bool SendAwaitProgram(SchneiderMotorProgram.Program program, Func<string, bool> callback, Device.Util.Time timeout)
    {
      return SendAndAwaitLine(SchneiderMotorProgram.Exe(program), callback, timeout);
    }

    public bool SendAndAwaitLine(string line, Func<string, bool> callback, Device.Util.Time timeout)
    {
      Logger.Trace("Start await line callback");
      var callbackWrapper = new AwaitLineCallbackWrapper(callback);
      // Registered before sending, so the echo and reply cannot arrive before the wrapper is
      // listening.
      awaitLineCallbackList.Add(callbackWrapper);
      SendCommand(line);
      // True when the callback accepted a line or Stop set the event, false only on timeout.
      var awaitedCallback = callbackWrapper.ManualResetEvent.WaitOne(timeout.TimeSpan);
      Logger.Trace("Clear await line callback");
      // Remove finds the wrapper through its Id-based Equals.
      if (!awaitLineCallbackList.Remove(callbackWrapper))
      {
        Logger.Trace("Failed to remove await callback");
      }
      return awaitedCallback;
    }

    public void SendAndAwaitProgramOrThrow(SchneiderMotorProgram.Program program, Func<string, bool> callback,
    Device.Util.Time timeout, string timeoutMessage)
    {
      SendAndAwaitLineOrThrow(SchneiderMotorProgram.Exe(program), callback, timeout, timeoutMessage);
    }

    public void SendAndAwaitLineOrThrow(string line, Func<string, bool> callback,
        Device.Util.Time timeout, string timeoutMessage = "Command timed out")
    {
      if (!SendAndAwaitLine(line, callback, timeout))
      {
        throw new TimeoutException(timeoutMessage);
      }
    }

    /// <summary>
    /// Sets every waiting wrapper's event, so each pending SendAndAwaitLine returns true as if its
    /// line had arrived.
    /// </summary>
    public void Stop()
    {
      lock (awaitLineCallbackList.SyncRoot)
      {
        foreach (var awaitLineCallback in awaitLineCallbackList)
        {
          awaitLineCallback.Stop();
        }
      }
    }

    public void Close()
    {
      serialPort.Dispose();
      serialPort.Close();
    }

    /// <summary>
    /// Each callback run on the same thread.
    /// </summary>
    public class AwaitLineCallbackWrapper
    {
      public ManualResetEvent ManualResetEvent;
      public readonly Guid Id;
      private readonly Func<string, bool> callback;

      public AwaitLineCallbackWrapper(Func<string, bool> callback)
      {
        ManualResetEvent = new ManualResetEvent(false);
        Id = Guid.NewGuid();
        this.callback = callback;
      }

      public void HandleMessage(string line)
      {
        // Once the event is set, by a match or by Stop, later lines no longer reach the callback.
        if (ManualResetEvent.WaitOne(0)) return;
        var callbackOnLision = callback(line);
        if (callbackOnLision)
        {
          ManualResetEvent.Set();
        }
      }

      public void Stop()
      {
        ManualResetEvent.Set();
      }

      /// <summary>
      /// Equality and hash use only the Guid, so each wrapper is equal only to itself.
      /// </summary>
      public override bool Equals(object? obj)
      {
        return obj is AwaitLineCallbackWrapper callbackWrapper &&
               Id.Equals(callbackWrapper.Id);
      }

      public override int GetHashCode()
      {
        return Id.GetHashCode();
      }
    }
  }
}
