namespace Jallavia.Breeze.Api.Util.Caching;

/// <summary>
///     Throttles the generation of a value to a specified interval, caching the result until the interval expires.
///     Refreshes the value when the interval has elapsed on the next access attempt.
/// </summary>
/// <typeparam name="T">The type of value being throttled.</typeparam>
public sealed class ThrottledValue<T>
{
    private readonly Lock _lock;
    private readonly Func<T> _valueFactory; // Factory function to generate the value.

    /// <summary>
    /// Interval measured on Environment.TickCount64, so clock changes don't affect expiry.
    /// </summary>
    private int _intervalMs; // Interval in milliseconds between updates.
    private long _nextUpdateTick;
    private bool _hasValue;

    private T _value;

    /// <summary>
    ///     Initializes a new instance of the <see cref="ThrottledValue{T}" /> class.
    /// </summary>
    /// <param name="factory">The function used to generate the value.</param>
    /// <param name="expiryMs">The interval in milliseconds between updates.</param>
    public ThrottledValue(Func<T> factory, int expiryMs)
    {
        _valueFactory = factory;
        _intervalMs = expiryMs;
        _lock = new Lock();
    }

    /// <summary>
    ///     Gets the current value. The value is cached and refreshed when the interval elapses.
    /// </summary>
    public T Value
    {
        get
        {
            // Fast path with no lock, reading fields that may still be changing in a concurrent
            // refresh.
            var now = Environment.TickCount64;
            if (_hasValue && now < _nextUpdateTick)
            {
                return _value;
            }

            using (_lock.EnterScope())
            {
                // Checked again under the lock so that only one waiting caller runs the factory
                // per interval.
                now = Environment.TickCount64;
                if (_hasValue && now < _nextUpdateTick)
                {
                    return _value;
                }

                // If the factory throws, nothing is cached and _hasValue keeps its old state, so
                // the next call tries again.
                _value = _valueFactory();
                // The next refresh is timed from before the factory ran, so a slow factory
                // shortens the cached period.
                _nextUpdateTick = now + _intervalMs;
                _hasValue = true;
                return _value;
            }
        }
    }

    /// <summary>
    ///     Resets the throttled value, forcing it to be recalculated on the next retrieval.
    /// </summary>
    public void Reset()
    {
        using (_lock.EnterScope())
        {
            _hasValue = false;
        }
    }
}
