using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using Microsoft.ML.OnnxRuntime.Tensors;
using NLog;
using Jallavia.Breeze.Api.Util.Performance;

namespace Jallavia.Breeze.Api.Util.Caching;

/// <summary>
/// Pool of dense tensors per thread, keyed by exact shape. A tensor rented on one thread and
/// returned on another goes into the returning thread's list.
/// </summary>
public class ThreadLocalTensorPool<T> : IDisposable
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    private readonly Lock _disposeLock = new();
    private readonly TimeSpan _expirationTime;
    private readonly ThreadLocal<LinkedList<(DateTime lastUsed, DenseTensor<T> tensor)>> _lruCache;
    private readonly Timer _cleanupTimer;
    private bool _disposed;

    public ThreadLocalTensorPool(TimeSpan expirationTime)
    {
        _expirationTime = expirationTime;

        // Set up a timer to clean up expired tensors periodically, based on the expiration time
        var cleanupInterval = _expirationTime > TimeSpan.FromSeconds(30) ? TimeSpan.FromSeconds(30) : _expirationTime;
        // trackAllValues is true so that the timer and the diagnostics can walk every thread's
        // list through Values.
        _lruCache = new ThreadLocal<LinkedList<(DateTime, DenseTensor<T>)>>(() => new LinkedList<(DateTime, DenseTensor<T>)>(), true);

        // The timer runs on a thread-pool thread and walks other threads' lists, so each list is
        // locked while it is read or changed.
        _cleanupTimer = new Timer(state =>
        {
            if (state is ThreadLocalTensorPool<T> pool)
                pool.CleanupAllExpiredTensors();
        }, this, cleanupInterval, cleanupInterval);
    }

    /// <summary>
    /// Only the calling thread's list is searched; a shape cached by another thread is not reused
    /// and a new tensor is allocated.
    /// </summary>
    public DenseTensor<T> Rent(ReadOnlySpan<int> dims)
    {
        ObjectDisposedException.ThrowIf(_disposed, nameof(ThreadLocalTensorPool<T>));

        var lru = _lruCache.Value!;

        // Most recent returns are at the front, so the newest tensor of a matching shape is reused
        // first.
        lock (lru)
        for (var node = lru.First; node is not null; node = node.Next)
        {
            var tensor = node.Value.tensor;
            if (tensor.Dimensions.SequenceEqual(dims))
            {
                lru.Remove(node);
                return tensor;
            }
        }

        return new DenseTensor<T>(dims);
    }

    public void Return(DenseTensor<T> tensor)
    {
        ObjectDisposedException.ThrowIf(_disposed, nameof(ThreadLocalTensorPool<T>));
        if (tensor is null)
            return;

        // Cleared on return, so a rented tensor starts zeroed whether it is new or reused.
        tensor.Fill(default!);
        // The return time is stamped here; the cleanup timer drops the tensor once it has been
        // unused for longer than the expiry time.
        var lru = _lruCache.Value!;
        lock (lru)
            lru.AddFirst((DateTime.UtcNow, tensor));
    }

    private void CleanupAllExpiredTensors()
    {
        // The disposed flag is read under the dispose lock, so a tick cannot overlap Dispose.
        using (_disposeLock.EnterScope())
        {
            if (_disposed)
                return;
            // Cleanup for all thread-local LRU caches
            foreach (var lru in _lruCache.Values)
                CleanupExpiredTensors(lru!);
        }
    }

    private void CleanupExpiredTensors(LinkedList<(DateTime lastUsed, DenseTensor<T> tensor)> lru)
    {
        var now = DateTime.UtcNow;
        lock (lru)
        for (var node = lru.First; node is not null;)
        {
            // Next is read before removal, since a removed node's links are cleared.
            var next = node.Next;
            if (now - node.Value.lastUsed > _expirationTime)
                lru.Remove(node);
            node = next;
        }
    }

    /// <summary>
    /// Searches all threads' lists, so true does not mean the calling thread can rent one.
    /// </summary>
    public bool HasTensorInLru(ReadOnlySpan<int> dims)
    {
        // Check for a matching tensor across all thread-local LRU caches
        foreach (var lru in _lruCache.Values)
        lock (lru!)
        foreach (var (_, tensor) in lru)
            if (tensor.Dimensions.SequenceEqual(dims))
                return true;

        return false;
    }

    public void Dispose()
    {
        // The check is done twice, before and inside the lock, so concurrent Dispose calls run the
        // teardown only once.
        if (_disposed)
            return;
        using (_disposeLock.EnterScope())
        {
            if (_disposed)
                return;
            _cleanupTimer.Dispose();
            foreach (var lru in _lruCache.Values)
                lru!.Clear();
            // After this, Value and Values throw ObjectDisposedException.
            _lruCache.Dispose();
            _disposed = true;
        }
    }

    /// <summary>
    ///     Prints the current state of the ONNX tensor pool for debugging purposes.
    ///     Includes information about thread-local LRU caches.
    /// </summary>
    public void PrintCacheState(Logger logger = null)
    {
        logger ??= Logger;
        if (_disposed)
        {
            logger.Debug("[ThreadLocalTensorPool] Pool has been disposed.");
            return;
        }
           long totalApproxBytes = 0;
           var log = new List<string>
           {
               "[ThreadLocalTensorPool] Current State:",
               $"  ---- LRU Cache (Per Thread) ----"
           };

           foreach (var lru in _lruCache.Values)
           lock (lru)
           {
               log.Add($"  LRU Cache Count: {lru.Count}");
               foreach (var (lastUsed, tensor) in lru)
               {
                   var tensorSizeInBytes = EstimateTensorSize(tensor);
                   totalApproxBytes += tensorSizeInBytes;
                   log.Add($"    - Tensor (Dims: {FormatDimensions(tensor.Dimensions)}) Last Used: {lastUsed} Size: ~{MemoryLogger.FormatBytes(tensorSizeInBytes)}");
               }
           }

        log.Add($"  Estimated Total Memory Usage: ~{MemoryLogger.FormatBytes(totalApproxBytes)}");

        // Log everything at once
        foreach (var line in log)
            logger.Debug(line);
    }

    /// <summary>
    ///     Estimates the memory usage of a tensor based on its element type and dimensions.
    /// </summary>
    /// <param name="tensor">The tensor to estimate.</param>
    /// <returns>Estimated memory usage in bytes.</returns>
    private static long EstimateTensorSize(DenseTensor<T> tensor)
    {
        // Marshal.SizeOf gives the unmanaged size, so this is only an estimate for types like
        // bool.
        var elementSize = Marshal.SizeOf<T>();
        // The product is taken in int before widening to long, so a shape over int.MaxValue
        // elements overflows. For [1,3,224,224] as float it gives 150528 × 4 = 602112 bytes.
        return (long)tensor.Dimensions.ToArray().Aggregate(1, (a, b) => a * b) * elementSize;
    }

    /// <summary>
    ///     Formats tensor dimensions for better readability in logs.
    /// </summary>
    /// <param name="dimensions">Tensor dimensions to format.</param>
    /// <returns>A string representation of tensor dimensions, e.g., "[1,3,224,224]".</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static string FormatDimensions(ReadOnlySpan<int> dimensions)
    {
        return string.Join(",", dimensions.ToArray());
    }
}
