/*
 * Pool of reusable objects built on a ConcurrentBag. EnsureIsFull tops it up to the capacity using
 * the callback, DequeueOrCreate takes an item or creates one, and CleanUp unlinks pooled RtFrame
 * items from their pool before emptying it.
 */
using System.Collections.Concurrent;

namespace Jallavia.Breeze.Api.RealTime.Frames;

public class RtConcurrentBag<T> : ConcurrentBag<T> where T : class
{
  private int _capacity;
  private Func<T> _reuseCallback;
  public RtConcurrentBag(int capacity = 0, Func<T>? reuseCallback = null)
  {
    _capacity = capacity;
    _reuseCallback = reuseCallback!;
  }

  public void EnsureIsFull()
  {
    while (Count < _capacity)
    {
      base.Add(_reuseCallback());
    }
  }

  public T? Dequeue()
  {
    // TryTake leaves item null when the bag is empty, so Dequeue returns null instead of throwing.
    TryTake(out T? item);
    return item;
  }

  public T DequeueOrCreate()
  {
    T? value = Dequeue();
    if (value is null)
      value = _reuseCallback();
    return value!;
  }

  public void CleanUp()
  {
    while (Dequeue() is RtFrame f)
    {
      f.Pool = null!;
    }
    Clear();
  }

  public bool Empty => Count == 0;
}
