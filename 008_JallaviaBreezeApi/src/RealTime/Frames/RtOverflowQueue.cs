/*
 * Bounded queues that, once full, move their older half into a reuse collection instead of
 * growing, so the moved objects can be handed out again. RtOverflowQueue builds on
 * RtConcurrentQueue with a reuse RtConcurrentQueue; RtOverflowQueueReuseBag builds on the .NET
 * ConcurrentQueue with a reuse RtConcurrentBag. A false return from adding means an overflow moved
 * entries.
 */
namespace Jallavia.Breeze.Api.RealTime.Frames;

public class RtOverflowQueue<T>: RtConcurrentQueue<T> where T : class
{
    private readonly int _capacity;
    private readonly RtConcurrentQueue<T> _reuseQueue;

    public RtOverflowQueue(int capacity, Func<T> reuseCallback): this(new RtConcurrentQueue<T>(capacity, reuseCallback), capacity)
    {
    }
    
    /// <summary>
    /// Capacity must be positive; the base queue gets the capacity and no creation callback.
    /// </summary>
    public RtOverflowQueue(RtConcurrentQueue<T> reuseQueue, int capacity) : base(capacity, null)
    {
        if (capacity <= 0) throw new ArgumentOutOfRangeException(nameof(capacity), capacity, "capacity <= 0");

        _reuseQueue = reuseQueue;
        _capacity = capacity;
    }

    public void EnsureReuseIsFull(double percentage) => _reuseQueue.EnsureAtCapacity(percentage);

    /// <summary>
    /// With capacity 10 and 10 entries, the 5 oldest go to the reuse queue, obj is enqueued leaving
    /// 6, and false is returned; with checkCapacity false there is no limit.
    /// </summary>
    public bool Add(T obj, bool checkCapacity)
    {
        if (checkCapacity && Count >= _capacity)
        {
            var count = Count / 2;
            for (int i = 0; i < count; i++)
            {
                var dequeued = Dequeue();
                _reuseQueue.Add(dequeued);
            }

            // The one-argument Add enqueues directly, with no capacity check.
            this.Add(obj);

            return false;
        }
        else
        {
            this.Add(obj);
        }

        return true;
    }

    /// <summary>
    /// DequeueReuse takes from the reuse queue only; DequeueReuseOrCreate defers to the reuse
    /// queue's DequeueOrCreate.
    /// </summary>
    public T DequeueReuse() => _reuseQueue.Dequeue();

    public void AddReuse(T obj) => _reuseQueue.Add(obj);

    public T DequeueReuseOrCreate() => _reuseQueue.DequeueOrCreate();
}

public class RtOverflowQueueReuseBag<T>: System.Collections.Concurrent.ConcurrentQueue<T> where T : class
{
    private readonly int _capacity;
    private readonly RtConcurrentBag<T> _reuseBag;

    public RtOverflowQueueReuseBag(int capacity, Func<T> reuseCallback): this(new RtConcurrentBag<T>(capacity, reuseCallback), capacity)
    {
    }
    
    public RtOverflowQueueReuseBag(RtConcurrentBag<T> reuseBag, int capacity)
    {
        if (capacity <= 0) throw new ArgumentOutOfRangeException(nameof(capacity), capacity, "capacity <= 0");

        _reuseBag = reuseBag;
        _capacity = capacity;
    }

    public void EnsureReuseIsFull() => _reuseBag.EnsureIsFull();

    /// <summary>
    /// Same overflow rule as RtOverflowQueue.Add: at capacity the older half moves to the reuse
    /// bag, obj is enqueued and false is returned.
    /// </summary>
    public bool AddCheckCapacity(T obj)
    {
        if (Count >= _capacity)
        {
            var count = Count / 2;
            for (int i = 0; i < count; i++)
            {
                this.TryDequeue(out var dequeued);
                _reuseBag.Add(dequeued);
            }

            this.Enqueue(obj);

            return false;
        }
        else
        {
            this.Enqueue(obj);
        }

        return true;
    }

    public T DequeueReuse() => _reuseBag.Dequeue();

    public void AddReuse(T obj) => _reuseBag.Add(obj);

    public T DequeueReuseOrCreate() => _reuseBag.DequeueOrCreate();

    /// <summary>
    /// Removed entries are discarded, not moved into the reuse bag.
    /// </summary>
    public void ClearQueue()
    {
        while (Count > 0)
        {
            this.TryDequeue(out var _);
        }
    }
}
