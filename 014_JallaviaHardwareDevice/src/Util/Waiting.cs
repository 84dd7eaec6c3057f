/*
 * Two wait helpers: one busy-spins for an exact delay, the other polls a condition.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace Jallavia.Hardware.Device.Util
{
  public static class Waiting
  {

    public static void WaitPrecisely(TimeSpan duration) {
      var stopwatch = new Stopwatch();
      stopwatch.Start();
      // This spins without sleeping, so it occupies a CPU thread for the whole duration to get
      // sub-millisecond accuracy.
      do { } while (stopwatch.Elapsed <= duration);
    }

    public static void WaitRoughlyUntil<T>(Predicate<T> IsReady, T obj, TimeSpan timeout, string purposeDiagnostic)
    {
      var stopwatch = new Stopwatch();
      stopwatch.Start();
      // Readiness is checked before the timeout. The condition is polled about once per
      // millisecond, and TimeoutException names the purpose.
      while (!IsReady(obj))
      {
        if (stopwatch.Elapsed > timeout)
        {
          throw new TimeoutException("Timeout waiting for " + purposeDiagnostic);
        }
        Thread.Sleep(1);
      }        
    }      
  }
}
