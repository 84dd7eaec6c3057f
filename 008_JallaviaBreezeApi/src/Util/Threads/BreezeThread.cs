/*
 * Wraps a named Thread that runs the given delegate, starts it on request and converts implicitly
 * to that Thread so callers can join it.
 */
using System.Threading;

namespace Jallavia.Breeze.Api.Util.Threads;

public class BreezeThread
{
    private readonly Thread? _thread;

    public BreezeThread(string name, ThreadStart runnable)
    {
        _thread = new Thread(runnable)
        {
            Name = name + (string.IsNullOrWhiteSpace(_thread?.Name) ? "" : "-" + _thread.Name)
        };
    }

    public void Start() => _thread?.Start();

    public static implicit operator Thread?(BreezeThread breezeThread) => breezeThread._thread;
}
