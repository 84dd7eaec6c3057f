/*
 * NLog extension methods that rate-limit repeated messages per key and summarize coded or
 * aggregate exceptions. Each debounced level has its own bounded LRU cache of per-key state, so a
 * key throttled at Warn does not throttle Info. ShouldDebounce lets one message through per
 * 5-second window and counts the rest, and the next message that passes reports how many were
 * skipped.
 */
using BitFaster.Caching;
using BitFaster.Caching.Lru;
using System.Collections.ObjectModel;
using System.Text;

namespace Jallavia.Breeze.Api.ErrorHandling;

public static class LoggerExtension
{
    /// <summary>
    /// Per-key counters, changed only through Interlocked. NextLogTicks starts at 0, so the first
    /// call for a new key passes.
    /// </summary>
    private sealed class DebounceState
    {
        public long NextLogTicks;
        public int SkippedCount;
    }

    private static ICache<string, DebounceState> CreateCache()
    {
        // Capacity bounds the number of tracked keys. An evicted key loses its state, including
        // the skipped count, and its next message passes immediately.
        return new ConcurrentLruBuilder<string, DebounceState>()
            .WithCapacity(10_000)
            .Build();
    }

    private static readonly ICache<string, DebounceState> WarnCache = CreateCache();
    private static readonly ICache<string, DebounceState> InfoCache = CreateCache();
    private static readonly ICache<string, DebounceState> DebugCache = CreateCache();
    private static readonly ICache<string, DebounceState> TraceCache = CreateCache();

    public static void WarnDebounced(this NLog.Logger logger, string message)
    {
        // The message text itself serves as the debounce key.
        WarnDebounced(logger, message, message);
    }

    /// <summary>
    /// Unlike the other levels, the key is required here. Args go to NLog's formatter.
    /// </summary>
    public static void WarnDebounced(this NLog.Logger logger, string message, string key, params object[] args)
    {
        if (!logger.IsWarnEnabled)
        {
            return;
        }

        if (ShouldDebounce(WarnCache, key, out var skippedCount))
        {
            return;
        }

        // Optional: attach how many got skipped
        if (skippedCount > 0)
        {
            // The suffix is added to the template before formatting, so args still fill their
            // placeholders.
            logger.Warn($"{message} (Debounced {skippedCount} times)", args);
        }
        else
        {
            logger.Warn(message, args);
        }
    }

    public static void DebugDebounced(this NLog.Logger logger, string message, string key = null, params object[] args)
    {
        if (!logger.IsDebugEnabled)
        {
            return;
        }

        // Without a key the template is the key, so calls that differ only in args share one
        // window.
        if (ShouldDebounce(DebugCache, key ?? message, out var skippedCount))
        {
            return;
        }

        // Optional: attach how many got skipped
        if (skippedCount > 0)
        {
            logger.Debug($"{message} (Debounced {skippedCount} times)", args);
        }
        else
        {
            logger.Debug(message, args);
        }
    }

    public static void TraceDebounced(this NLog.Logger logger, string message, string key = null, params object[] args)
    {
        if (!logger.IsTraceEnabled)
        {
            return;
        }

        if (ShouldDebounce(TraceCache, key ?? message, out var skippedCount))
        {
            return;
        }

        // Optional: attach how many got skipped
        if (skippedCount > 0)
        {
            logger.Trace($"{message} (Debounced {skippedCount} times)", args);
        }
        else
        {
            logger.Trace(message, args);
        }
    }

    public static void InfoDebounced(this NLog.Logger logger, string message, string key = null, params object[] args)
    {
        if (!logger.IsInfoEnabled)
        {
            return;
        }

        if (ShouldDebounce(InfoCache, key ?? message, out var skippedCount))
        {
            return;
        }

        // Optional: attach how many got skipped
        if (skippedCount > 0)
        {
            logger.Info($"{message} (Debounced {skippedCount} times)", args);
        }
        else
        {
            logger.Info(message, args);
        }
    }

    /// <summary>
    /// Example: a first call at t=1000 ms logs with skippedCount 0 and moves the window to 6000.
    /// Calls at 2000 and 3000 are suppressed, counting 2. A call at 7000 logs with skippedCount 2
    /// and moves the window to 12000.
    /// </summary>
    private static bool ShouldDebounce(ICache<string, DebounceState> cache, string key, out int skippedCount)
    {
        var state = cache.GetOrAdd(key, _ => new DebounceState());

        var now = Environment.TickCount64;
        var next = Interlocked.Read(ref state.NextLogTicks);

        if (now < next)
        {
            // Still within suppression window: skip logging
            Interlocked.Increment(ref state.SkippedCount);
            // Suppressed calls report 0, but callers return before using it.
            skippedCount = 0;
            return true;
        }

        // Update next log time for a new window
        var newNext = now + 5000L;
        // The compare-and-swap lets only one of several threads that see the same expired window
        // log, and also reset the count.
        if (Interlocked.CompareExchange(ref state.NextLogTicks, newNext, next) == next)
        {
            // First thread to win window-update will log, read & reset skipped count for reporting
            skippedCount = Interlocked.Exchange(ref state.SkippedCount, 0);
            return false;
        }

        // Another thread updated NextLogTicks while we were checking - treat as suppressed
        Interlocked.Increment(ref state.SkippedCount);
        skippedCount = 0;
        return true;
    }


    /// <summary>
    /// Logs at Error the coded name plus the coded text, falling back to the exception message when
    /// that text is null or empty.
    /// </summary>
    public static void CodedException(this NLog.Logger logger, CodedException codedException)
    {
        logger.Error(codedException.CodedMessage.Name + ": " + (string.IsNullOrEmpty(codedException.CodedMessage.Message) ? codedException.Message : codedException.CodedMessage.Message));
    }

    /// <summary>
    /// Flattens nested aggregates and groups inner exceptions by type, message and the first
    /// maxLines non-blank stack lines. It then logs one Error entry listing up to maxDistinct
    /// groups, most frequent first.
    /// </summary>
    public static void ErrorAggregateSummary(this NLog.Logger logger, AggregateException ex, int maxDistinct = 8, int maxLines = 15)
    {
        ReadOnlyCollection<Exception> inner = ex.Flatten().InnerExceptions;
        if (inner.Count == 0)
        {
            // With no inner exceptions there is nothing to group, so the exception is logged
            // as-is.
            logger.Error(ex);
            return;
        }

        // Build a stable signature for grouping duplicates
        (string Type, string Message, string Key) Sig(Exception e)
        {
            string type = e.GetType().FullName!;
            string msg = e.Message;

            // Use the top of the stack trace as a cheap "where" signature so repeated faults group nicely
            string stack = e.StackTrace;
            // A null stack trace yields an empty key, so such exceptions group by type and message
            // only.
            string key = string.Join(Environment.NewLine,
                (stack?.Split(Environment.NewLine, StringSplitOptions.None)
                      .Where(l => !string.IsNullOrWhiteSpace(l))
                      .Take(maxLines)) ?? Array.Empty<string>());

            return (type, msg, key);
        }

        // Tuples compare by value, so exceptions with equal type, message and stack top collapse
        // into one counted group whose first member is kept.
        var groups = inner
            .GroupBy(Sig)
            .Select(g => new
            {
                g.Key.Type,
                g.Key.Message,
                g.Key.Key,
                Count = g.Count(),
                Sample = g.First()
            })
            .OrderByDescending(g => g.Count)
            .ToArray();

        var sb = new StringBuilder();
        sb.AppendLine($"AggregateException with {inner.Count} inner exceptions, {groups.Length} distinct.");
        // With exactly one group, the first inner message is shown instead of the aggregate's own
        // message.
        sb.AppendLine($"Root: {ex.GetType().FullName}: One or more errors occurred. {(groups.Length == 1 ? inner[0].Message : ex.Message)}");
        // print the top N groups with counts so you can see *what* failed without a wall of text
        int toShow = Math.Min(maxDistinct, groups.Length);
        for (int i = 0; i < toShow; i++)
        {
            var g = groups[i];
            sb.AppendLine();
            sb.AppendLine($"[{g.Count}x] {g.Type}: {g.Message}");
            if (!string.IsNullOrEmpty(g.Key))
            {
                // The stack-top lines are printed only when they exist.
                sb.AppendLine(g.Key);
            }
        }

        if (groups.Length > toShow)
        {
            // Reports how many groups were cut by maxDistinct; for example, 11 groups with the
            // default of 8 prints "... and 3 more distinct omitted.".
            sb.AppendLine($"... and {groups.Length - toShow} more distinct omitted.");
        }

        logger.Error(sb.ToString());
    }
}
