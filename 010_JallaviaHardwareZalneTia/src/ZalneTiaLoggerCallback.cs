/*
 * Routes log messages from the zalnetia SDK into NLog through one shared callback instance. handle
 * strips the type prefix, suppresses repeats of the same WARN, PERF or ERR text within 60 seconds,
 * appends the SDK timestamp when it differs from now, and maps each type to an NLog level, except
 * that eligible errors go to registered onError subscribers as CodedException instead. The
 * instance is reference counted: each GetLoggerCallback adds a reference and may add a subscriber,
 * each Dispose removes one, and only the last Dispose releases the SDK logger and resets the
 * shared state.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using NLog;
using Jallavia.Breeze.Api.ErrorHandling;

#nullable enable
namespace Jallavia.Hardware.ZalneTia
{
    public class ZalneTiaLoggerCallback : zalnetia.LoggerCallback
    {
        private readonly Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Error subscribers gathered from every GetLoggerCallback call, shared by all users of the
        /// singleton until the last Dispose clears the list.
        /// </summary>
        private readonly List<Action<Exception>> _onErrorList = new();
        private static ZalneTiaLoggerCallback? _instance;
        private static readonly Lock Lock = new();
        /// <summary>
        /// Last time each type:message key was let through; it grows with distinct messages until
        /// the last Dispose clears it.
        /// </summary>
        private static readonly Dictionary<string, DateTime> LastSeenUtc = new();
        private static readonly TimeSpan WarnCooldown = TimeSpan.FromSeconds(60);
        private static readonly TimeSpan ErrorCooldown = TimeSpan.FromSeconds(60);
        /// <summary>
        /// Counts GetLoggerCallback calls not yet matched by a Dispose; the SDK logger is torn down
        /// only when it falls to 0.
        /// </summary>
        private static int _instanceCounter = 0;

        private ZalneTiaLoggerCallback(Action<Exception>? onError)
        {
            if (onError != null)
            {
                _onErrorList.Add(onError);
            }
        }

        /// <summary>
        /// Every call counts as one reference and must be paired with one Dispose. The instance is
        /// created under the lock after a second null check, so concurrent first calls create the
        /// SDK logger and the callback only once; later calls only append onError, so a delegate
        /// passed twice is invoked twice per error.
        /// </summary>
        public static ZalneTiaLoggerCallback GetLoggerCallback(Action<Exception>? onError)
        {
            Interlocked.Increment(ref _instanceCounter);
            if (_instance == null)
            {
                using (Lock.EnterScope())
                {
                    if (_instance == null)
                    {
                        zalnetia.Logger.createInstance(false);
                        return _instance = new ZalneTiaLoggerCallback(onError);
                    }
                }
            }

            if (onError != null)
            {
                _instance._onErrorList.Add(onError);
            }

            return _instance;
        }

        public override void handle(
            long aSecondsSinceEpoch,
            ulong aMilliseconds,
            zalnetia.Logger.zalnetia_logtype_t aType,
            string aMessage
        )
        {
            // SDK time arrives as Unix seconds plus milliseconds and is shown in local time.
            var timestamp = DateTimeOffset.FromUnixTimeSeconds(aSecondsSinceEpoch).AddMilliseconds(aMilliseconds)
                .ToLocalTime();
            var baseMessage = GetBaseMessage(aType, aMessage);
            var cooldown = GetCooldown(aType);
            // WARN, PERF and ERR messages are throttled before anything is logged; INFO and DEBUG
            // have zero cooldown and always pass.
            if (cooldown > TimeSpan.Zero && !Allow(aType, baseMessage, cooldown))
            {
                return;
            }

            var message = AddLocalTimestampSuffixIfNeeded(baseMessage, timestamp);

            switch (aType)
            {
                case zalnetia.Logger.zalnetia_logtype_t.INFO:
                    _logger.Info(message);
                    break;
                case zalnetia.Logger.zalnetia_logtype_t.DEBUG:
                    _logger.Debug(message);
                    break;
                case zalnetia.Logger.zalnetia_logtype_t.ERR:
                    // With subscribers and an eligible message, an error goes only to the
                    // subscribers as CodedException and is not written to the log; otherwise it is
                    // logged as an error.
                    if (_onErrorList.Count > 0 && ShouldSendEvent(message))
                    {
                        foreach (var onError in _onErrorList)
                        {
                            onError.Invoke(new CodedException(CodedMessage.ZalneTiaSdkError, message));
                        }
                    }
                    else
                    {
                        _logger.Error(message);
                    }

                    break;
                case zalnetia.Logger.zalnetia_logtype_t.WARN:
                case zalnetia.Logger.zalnetia_logtype_t.PERF:
                    _logger.Warn(message);
                    break;
            }
        }

        private static TimeSpan GetCooldown(zalnetia.Logger.zalnetia_logtype_t type)
        {
            return type switch
            {
                zalnetia.Logger.zalnetia_logtype_t.WARN => WarnCooldown,
                zalnetia.Logger.zalnetia_logtype_t.PERF => WarnCooldown,
                zalnetia.Logger.zalnetia_logtype_t.ERR => ErrorCooldown,
                _ => TimeSpan.Zero
            };
        }

        private static bool Allow(zalnetia.Logger.zalnetia_logtype_t type, string baseMessage, TimeSpan cooldown)
        {
            // The key joins the type number and the prefix-stripped text, so the same text under
            // different types is throttled separately.
            var key = $"{(int)type}:{baseMessage}";

            using (Lock.EnterScope())
            {
                var now = DateTime.UtcNow;
                // E.g. a WARN "x" logged at 0 s is dropped at 30 s and logged again at 61 s; a
                // dropped message does not refresh its time, so the window counts from the last
                // logged copy.
                if (LastSeenUtc.TryGetValue(key, out var seen) && (now - seen) < cooldown)
                {
                    return false;
                }

                LastSeenUtc[key] = now;
                return true;
            }
        }

        private static bool ShouldSendEvent(string message)
        {
            // Empty messages, the two listed texts, and any message while no reference is held go
            // to the log instead of the subscribers.
            return
            !(string.IsNullOrEmpty(message)
                || message.Contains("Unable to set background", StringComparison.OrdinalIgnoreCase)
                || message.Contains("Previous timestamp", StringComparison.OrdinalIgnoreCase)
                || _instanceCounter == 0);
        }

        private static string GetBaseMessage(zalnetia.Logger.zalnetia_logtype_t type, string message)
        {
            var typePrefix = GetTypeName(type) + ": ";
            // E.g. a WARN with text "WARN: low light" becomes "low light", so prefixed and bare
            // copies share one throttle key.
            if (message.StartsWith(typePrefix))
            {
                message = message.Substring(typePrefix.Length);
            }

            return message;
        }

        private static string AddLocalTimestampSuffixIfNeeded(string message, DateTimeOffset timestamp)
        {
            // Messages within 10 ms of now get no suffix; older or future-dated ones get the SDK's
            // local time appended, e.g. "low light (14:03:07.125)".
            if (Math.Abs((DateTimeOffset.Now - timestamp).TotalMilliseconds) <= 10)
            {
                return message;
            }

            return $"{message} ({timestamp:HH:mm:ss.fff})";
        }

        private static string GetTypeName(zalnetia.Logger.zalnetia_logtype_t type)
        {
            return type switch
            {
                zalnetia.Logger.zalnetia_logtype_t.INFO => "INFO",
                zalnetia.Logger.zalnetia_logtype_t.DEBUG => "DEBUG",
                zalnetia.Logger.zalnetia_logtype_t.ERR => "ERROR",
                zalnetia.Logger.zalnetia_logtype_t.WARN => "WARN",
                zalnetia.Logger.zalnetia_logtype_t.PERF => "PERF",
                _ => ""
            };
        }

        protected override void Dispose(bool disposing)
        {
            // Every Dispose drops one reference; all but the last return without releasing
            // anything.
            if (Interlocked.Decrement(ref _instanceCounter) != 0)
            {
                return;
            }

            base.Dispose(disposing);
            // The last reference disposes the SDK logger, clears subscribers and throttle history,
            // and clears _instance so the next GetLoggerCallback builds everything anew.
            zalnetia.Logger.getInstance().Dispose();
            _onErrorList.Clear();

            using (Lock.EnterScope())
            {
                LastSeenUtc.Clear();
            }

            _instance = null;
        }
    }
}
