/*
 * Casts its own level enum to LogLevel. The members must keep the LogLevel order, Trace 0 through
 * Critical 5; there is no member for None.
 */
using Microsoft.Extensions.Logging;

namespace CoreEntities.Common
{
    /// <summary>The log levels, as Microsoft.Extensions.Logging numbers them.</summary>
    public enum MyLogLevel
    {
        Trace,
        Debug,
        Information,
        Warning,
        Error,
        Critical
    }

    public static class LoggerExtensions
    {
        /// <summary>
        /// A level outside 0–5 would be passed to Log unchanged by the cast.
        /// </summary>
        public static void WriteLog(this ILogger logger, MyLogLevel level, string message) => logger.Log((LogLevel)level, message);
    }
}
