/*
 * Tracks which camera ids take part in a synchronized start, some of them marked as slaves, and
 * coordinates one master with those slaves through two manual-reset events. PrepareSequence loads
 * a countdown with the current slave count and closes the master gate, closing the slaves gate
 * unless there are no slaves. Each SignalSlaveStart counts down, and the call reaching zero
 * releases WaitForSlaves; SignalMaster releases WaitForMaster. Only PrepareSequence closes the
 * gates again, so it must run before each round.
 */
using System.Threading;
using NLog;
using Jallavia.Breeze.Api.Util;

namespace Jallavia.Hardware.ZalneTia;

public class Coordinator
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    private readonly ConcurrentHashSet<int> _participants = new();
    private readonly ConcurrentHashSet<int> _slaves = new();
    private readonly ManualResetEventSlim _masterToggle = new(false);
    /// <summary>
    /// Starts open, so WaitForSlaves returns at once if no PrepareSequence has run yet.
    /// </summary>
    private readonly ManualResetEventSlim _slavesToggle = new(true);

    private int _slaveCount;
    private int _latchCount;

    public bool IsPaused { get; private set; }
    public int SlaveCount => _slaveCount;
    public bool IsActive { get; private set; }

    public void RegisterMaster(int id)
    {
        if (!_participants.Add(id))
        {
            Logger.Debug($"Camera already registered as a participant");
        }

        IsActive = true;
    }

    public void RegisterSlave(int id)
    {
        if (!_participants.Add(id))
        {
            Logger.Debug($"Camera already registered as a participant");
        }
        else
        {
            _slaves.Add(id);
            // Counted only for a new id, so a repeated registration does not raise the count.
            Interlocked.Increment(ref _slaveCount);
        }

        IsActive = true;
    }


    public void UnregisterParticipant(int id)
    {
        _participants.Remove(id);
        if (_slaves.Remove(id))
        {
            Interlocked.Decrement(ref _slaveCount);
        }
        if (_participants.Count == 0)
        {
            IsActive = false;
            // Removing a slave lowers the count; it is also reset when the last participant
            // leaves.
            _slaveCount = 0;
        }
    }

    public bool IsCameraParticipant(int id) => _participants.Contains(id);

    public void PauseSequence()
    {
        IsPaused = true;
        Logger.Debug($"Pausing sequence");
    }

    public void ResumeSequence()
    {
        IsPaused = false;
        Logger.Debug($"Resuming sequence");
    }

    public void PrepareSequence()
    {
        Logger.Debug($"Preparing sequence, number of slaves: {_slaveCount}");
        // With two slaves the countdown becomes 2 and the second SignalSlaveStart opens the gate;
        // with none, no decrement would reach zero, so the gate is opened here.
        Interlocked.Exchange(ref _latchCount, _slaveCount);
        if (_latchCount == 0)
        {
            _slavesToggle.Set();
        }
        else
        {
            _slavesToggle.Reset();
        }
        _masterToggle.Reset();
    }

    public void SignalSlaveStart()
    {
        // Only the call that brings the count to exactly zero opens the gate.
        if (Interlocked.Decrement(ref _latchCount) == 0)
        {
            _slavesToggle.Set();
        }
    }

    public void SignalMaster()
    {
        _masterToggle.Set();
    }

    public void WaitForSlaves()
    {
        _slavesToggle.Wait();
    }

    public void WaitForMaster()
    {
        _masterToggle.Wait();
    }
}
