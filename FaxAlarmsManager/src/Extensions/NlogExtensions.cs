/*
 * Gives NLog loggers one helper per level, TraceException through FatalException, that takes the
 * exception first and then a format string with its arguments, and forwards them all to Logger.Log
 * at that level. Each level has a second overload for AggregateException that flattens nested
 * aggregates before logging, so inner exceptions appear as one flat list. C# picks that overload
 * only when the argument's compile-time type is AggregateException; an aggregate held in an
 * Exception variable goes through the plain overload unflattened.
 */
using System;
using NLog;

namespace FaxAlarmsManager.Extensions
{
    public static class NlogExtensions
    {
        /// <summary>
        /// Every public helper funnels through this one call, so a change to the level, exception
        /// and format wiring is made here once.
        /// </summary>
        private static void LogException(this Logger logger, LogLevel level, Exception ex, string format, params object[] args)
        {
            logger.Log(level, ex, format, args);
        }

        public static void TraceException(this Logger logger, Exception ex, string format, params object[] args) { LogException(logger, LogLevel.Trace, ex, format, args); }
        public static void DebugException(this Logger logger, Exception ex, string format, params object[] args) { LogException(logger, LogLevel.Debug, ex, format, args); }
        public static void InfoException(this Logger logger, Exception ex, string format, params object[] args) { LogException(logger, LogLevel.Info, ex, format, args); }
        public static void WarnException(this Logger logger, Exception ex, string format, params object[] args) { LogException(logger, LogLevel.Warn, ex, format, args); }
        public static void ErrorException(this Logger logger, Exception ex, string format, params object[] args) { LogException(logger, LogLevel.Error, ex, format, args); }
        public static void FatalException(this Logger logger, Exception ex, string format, params object[] args) { LogException(logger, LogLevel.Fatal, ex, format, args); }

        /// <summary>
        /// Flatten() turns an aggregate of aggregates into a single AggregateException whose
        /// InnerExceptions hold all leaf exceptions. For example, an aggregate holding another
        /// aggregate with two faults is logged with those two faults side by side.
        /// </summary>
        public static void TraceException(this Logger logger, AggregateException agex, string format, params object[] args) { LogException(logger, LogLevel.Trace, agex.Flatten(), format, args); }
        public static void DebugException(this Logger logger, AggregateException agex, string format, params object[] args) { LogException(logger, LogLevel.Debug, agex.Flatten(), format, args); }
        public static void InfoException(this Logger logger, AggregateException agex, string format, params object[] args) { LogException(logger, LogLevel.Info, agex.Flatten(), format, args); }
        public static void WarnException(this Logger logger, AggregateException agex, string format, params object[] args) { LogException(logger, LogLevel.Warn, agex.Flatten(), format, args); }
        public static void ErrorException(this Logger logger, AggregateException agex, string format, params object[] args) { LogException(logger, LogLevel.Error, agex.Flatten(), format, args); }
        public static void FatalException(this Logger logger, AggregateException agex, string format, params object[] args) { LogException(logger, LogLevel.Fatal, agex.Flatten(), format, args); }
    }
}
