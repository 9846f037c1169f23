/*
 * Adds level-named helpers to NLog's Logger that take the exception first, followed by a composite
 * format string and its arguments. Each helper formats the message with string.Format and passes
 * the message and exception to Logger.LogException at a fixed level. The AggregateException
 * overloads flatten the aggregate first, and overload resolution picks them whenever the
 * argument's static type is AggregateException.
 */
using System;
using NLog;

namespace Ivr.Common.Extensions
{
    public static class NlogExtensions
    {
        /// <summary>
        /// A format whose placeholders do not match args throws FormatException before anything is
        /// logged. Literal braces must be doubled even when no args are passed.
        /// </summary>
        public static void LogException(this Logger logger, LogLevel level, Exception ex, string format, params object[] args)
        {
            logger.LogException(level, string.Format(format, args), ex);
        }

        public static void TraceException(this Logger logger, Exception ex, string format, params object[] args)
        {
            logger.LogException(LogLevel.Trace, ex, format, args);
        }

        public static void DebugException(this Logger logger, Exception ex, string format, params object[] args)
        {
            logger.LogException(LogLevel.Debug, ex, format, args);
        }

        public static void InfoException(this Logger logger, Exception ex, string format, params object[] args)
        {
            logger.LogException(LogLevel.Info, ex, format, args);
        }

        public static void WarnException(this Logger logger, Exception ex, string format, params object[] args)
        {
            logger.LogException(LogLevel.Warn, ex, format, args);
        }

        public static void ErrorException(this Logger logger, Exception ex, string format, params object[] args)
        {
            logger.LogException(LogLevel.Error, ex, format, args);
        }

        public static void FatalException(this Logger logger, Exception ex, string format, params object[] args)
        {
            logger.LogException(LogLevel.Fatal, ex, format, args);
        }

        /// <summary>
        /// Flatten merges nested AggregateExceptions into one whose InnerExceptions list every leaf
        /// exception, so the log shows them all at one level.
        /// </summary>
        public static void TraceException(this Logger logger, AggregateException agex, string format, params object[] args)
        {
            logger.LogException(LogLevel.Trace, agex.Flatten(), format, args);
        }

        public static void DebugException(this Logger logger, AggregateException agex, string format, params object[] args)
        {
            logger.LogException(LogLevel.Debug, agex.Flatten(), format, args);
        }

        public static void InfoException(this Logger logger, AggregateException agex, string format, params object[] args)
        {
            logger.LogException(LogLevel.Info, agex.Flatten(), format, args);
        }

        public static void WarnException(this Logger logger, AggregateException agex, string format, params object[] args)
        {
            logger.LogException(LogLevel.Warn, agex.Flatten(), format, args);
        }

        public static void ErrorException(this Logger logger, AggregateException agex, string format, params object[] args)
        {
            logger.LogException(LogLevel.Error, agex.Flatten(), format, args);
        }

        public static void FatalException(this Logger logger, AggregateException agex, string format, params object[] args)
        {
            logger.LogException(LogLevel.Fatal, agex.Flatten(), format, args);
        }
    }
}
