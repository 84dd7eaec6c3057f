/*
 * Queue that EnsureIsFull tops up to its capacity with callback-made items; capacity 0 adds
 * nothing.
 */
namespace Jallavia.Breeze.Api.RealTime.Frames;

public class RtQueue<T>: Queue<T>
{
    private readonly int _capacity;
    private readonly Func<T> _reuseCallback;

    public RtQueue(int capacity = 0, Func<T> reuseCallback = null)
    {
        _capacity = capacity;
        _reuseCallback = reuseCallback;
    }

    public void EnsureIsFull()
    {
        while (Count < _capacity)
        {
            this.Enqueue(_reuseCallback.Invoke());
        }
    }
}
