/*
 * Blocking queue of reusable objects that can be trimmed or topped up to a fraction of its
 * capacity. Items can be taken without waiting, taken with an unbounded wait, or drained while
 * unlinking RawFrame items from the queue.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using Jallavia.Breeze.Api.Frames;

namespace Jallavia.Breeze.Api.RealTime.Frames;

public class RtConcurrentQueue<T> : BlockingCollection<T>
  where T : class
{

  private int _capacity;
  private Func<T> _reuseCallback;
  private readonly CancellationToken token;
  public RtConcurrentQueue(int capacity, Func<T>? reuseCallback = null)
  {
    _capacity = capacity;
    _reuseCallback = reuseCallback!;
    token = CancellationToken.None;
  }


  public void EnsureAtCapacity(double percentage = 0.1)
  {
    // With a capacity of 50 and the default 0.1, the target is 5 items; the clamp keeps the target
    // between 0 and the capacity.
    int n = (int)Math.Clamp(_capacity * percentage, 0, _capacity);
    while (Count < n)
    {
      Add(_reuseCallback(), token);
    }
    while (Count > n)
    {
      Dequeue();
    }
  }

  public T? Dequeue()
  {
    TryTake(out T? item);
    return item;
  }

  public T TakeAndWait()
  {
    // With a timeout of -1 this waits indefinitely, so it returns false only once adding has been
    // completed and the collection is empty.
    if(!TryTake(out var item, -1, token))
      throw new InvalidOperationException("Done");
    return item;
  }

  public T DequeueOrCreate()
  {
    T? value = Dequeue();
    if (value is null)
      value = _reuseCallback();
    return value!;
  }

  public bool Empty => Count == 0;
  public new void Clear()
  {
    // Draining stops at the first item that is not a RawFrame, and that item has already been
    // taken off the queue.
    while (TryTake(out T? item) && item is RawFrame f)
    {
      f.ReuseQueue = null!;
    }
  }
}
