using System.Runtime.InteropServices;

namespace Jallavia.Hardware.Device
{
    /// <summary>
    /// Represents a performance monitor for measuring thread time with high-precision timing.
    /// </summary>
    /// <remarks>This class is typically used to monitor how much time is given to each unit or worker that is managed
    /// by the main controller.
    /// </remarks>
    public class UnitPerformanceMonitor
    {
        private readonly long _frequency;
        /// <summary>
        /// Tick deltas are scaled to nanoseconds, and ToMilliSeconds later divides by 1e6. For
        /// example, 25,000 ticks at 10,000,000 ticks/s give 2,500,000 ns, shown as 2.5 ms.
        /// </summary>
        private readonly decimal _multiplier = new(1000000000.0);
        private int _cycles;
        private long _end;
        private double _lastDuration;
        private double _maxDuration;
        private double _minDuration;
        private long _start;
        private double _totalDuration;

        /// <summary>
        /// Initializes a new instance of the <see cref="UnitPerformanceMonitor"/> class with the specified name.
        /// </summary>
        /// <param name="name">Name of the monitor.</param>
        /// <param name="resetOnToString">Ignored.</param>
        public UnitPerformanceMonitor(string name, bool resetOnToString) : this(name)
        {
            // Not used
        }
        /// <summary>
        ///  Initializes a new instance of the <see cref="UnitPerformanceMonitor"/> class with the specified name.
        /// </summary>
        /// <param name="name">Name of the monitor.</param>
        public UnitPerformanceMonitor(string name)
        {
            Name = name;
            // The counter frequency is read once, since it is fixed while the system runs.
            QueryPerformanceFrequency(out _frequency);
        }

        /// <summary>
        /// This will give the exact same value on all computers 
        /// </summary>
        /// <param name="name">Name of the monitor.</param>
        /// <param name="frequency">The counter frequency, in ticks per second, to use instead of the system's.</param>
        public UnitPerformanceMonitor(string name, long frequency)
        {
            Name = name;
            // frequency must be non-zero, because every duration is divided by it.
            _frequency = frequency;
        }

        /// <summary>
        /// Gets the previous duration.
        /// </summary>
        /// <remarks>The value is expressed in milliseconds.</remarks>
        public double Previous => ToMilliSeconds(_lastDuration);

        /// <summary>
        /// The average time in milliseconds
        /// </summary>
        public double Averange => ToMilliSeconds(_totalDuration / _cycles);

        /// <summary>
        /// The max time in milli seconds
        /// </summary>
        public double Max => ToMilliSeconds(_maxDuration);

        /// <summary>
        /// The min time in milli second.
        /// </summary>
        public double Min => ToMilliSeconds(_minDuration);

        /// <summary>
        /// Gets the name of the monitor.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Start the time for this session
        /// </summary>
        public void Start()
        {
            // Each Start replaces the previous start mark, and Stop measures only from the latest
            // one.
            _ = QueryPerformanceCounter(out _start);
        }

        /// <summary>
        /// Stops the current session and records its duration.
        /// </summary>
        public void Stop()
        {
            _ = QueryPerformanceCounter(out _end);
            // Multiplying before dividing keeps sub-tick precision in the double result.
            _lastDuration = (_end - _start) * (double)_multiplier / _frequency;
            _totalDuration += _lastDuration;
            _cycles++;

            // Zero stands for "no sample yet", so the first Stop seeds both the minimum and the
            // maximum.
            if (_minDuration == 0 || _lastDuration < _minDuration)
            {
                _minDuration = _lastDuration;
            }

            if (_maxDuration == 0 || _lastDuration > _maxDuration)
            {
                _maxDuration = _lastDuration;
            }
        }

        public override string ToString()
        {
            // Before the first Stop the cycle count is 0, so the average is NaN. Formatting uses
            // the current culture.
            var average = Averange.ToString();
            return "'" + Name + "' avg: " + average + " ms.";
        }

        private double ToMilliSeconds(double duration) => duration / 1000000;


        // Low level interop calls into the Windows unmanaged calls.
        [DllImport("KERNEL32")]
        private static extern bool QueryPerformanceCounter(out long lpPerformanceCount);

        [DllImport("Kernel32.dll")]
        private static extern bool QueryPerformanceFrequency(out long lpFrequency);

    }
}
