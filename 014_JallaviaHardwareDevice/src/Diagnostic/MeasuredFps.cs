/*
 * Counts frames and times a window that starts at the first Increase after a Reset. Reset only
 * zeroes the count, so the stopwatch restarts on the next frame.
 */
using System.Diagnostics;

namespace Jallavia.Hardware.Device.Diagnostic
{
  public class MeasuredFps
  {
    private readonly Stopwatch stopwatch = new Stopwatch();
    public int FrameCount;

    public void Increase() {
      if (FrameCount++ == 0) {
        stopwatch.Restart();
      }
    }

    public float Actual => FrameCount / (float) this.stopwatch.Elapsed.TotalSeconds; 
    public string ActualFormat => ((int) Actual) + " fps";
    public long ElapsedMs => (long) this.stopwatch.Elapsed.TotalMilliseconds;
    public void Reset() {
      FrameCount = 0;
    }
  }
}
