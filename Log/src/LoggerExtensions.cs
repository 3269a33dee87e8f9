/*
 * Level-specific shortcuts over ILogger.Log that fill in the caller's member, file and line
 * through compiler attributes and pass no exception. The format overload runs string.Format only
 * when arguments are given, so a message with braces and no arguments is logged as written.
 * LogAggregateException unpacks nested aggregates into one entry per inner exception.
 */
using System;
using System.Runtime.CompilerServices;

namespace Log;

/// <summary>
/// The short forms that callers use on any <see cref="ILogger"/>.
/// </summary>
public static class LoggerExtensions
{
    public static void LogCritical(this ILogger logger, string message, [CallerMemberName] string caller = null, [CallerFilePath] string file = null, [CallerLineNumber] int line = 0)
        => logger.Log(AlertLevels.Critical, message, null, caller, file, line);

    public static void LogWarning(this ILogger logger, string message, [CallerMemberName] string caller = null, [CallerFilePath] string file = null, [CallerLineNumber] int line = 0)
        => logger.Log(AlertLevels.Warning, message, null, caller, file, line);

    public static void LogInfo(this ILogger logger, string message, [CallerMemberName] string caller = null, [CallerFilePath] string file = null, [CallerLineNumber] int line = 0)
        => logger.Log(AlertLevels.Info, message, null, caller, file, line);

    /// <summary>
    /// Without a level this logs at Info, the same as LogInfo.
    /// </summary>
    public static void Log(this ILogger logger, string message, [CallerMemberName] string caller = null, [CallerFilePath] string file = null, [CallerLineNumber] int line = 0)
        => logger.Log(AlertLevels.Info, message, null, caller, file, line);

    /// <summary>Formats the message with <see cref="string.Format(string, object[])"/>.</summary>
    public static void Log(this ILogger logger, AlertLevels level, string format, params object[] args)
        => logger.Log(level, args == null || args.Length == 0 ? format : string.Format(format, args), (Exception)null);

    /// <summary>Logs the message once for each exception that an AggregateException holds.</summary>
    public static void LogAggregateException(this ILogger logger, AlertLevels level, Exception exception, string message, [CallerMemberName] string caller = null, [CallerFilePath] string file = null, [CallerLineNumber] int line = 0)
    {
        // Flatten unwraps nested aggregates: an AggregateException holding A and another aggregate
        // of B and C gives three entries, for A, B and C, each with the same message and caller.
        // An aggregate with no inner exceptions logs nothing.
        if (exception is AggregateException aggregate)
            foreach (var inner in aggregate.Flatten().InnerExceptions)
                logger.Log(level, message, inner, caller, file, line);
        else
            logger.Log(level, message, exception, caller, file, line);
    }
}
