using System;
using System.Runtime.CompilerServices;

namespace Log;

/// <summary>
/// Numeric order matters: Handle and the Sentry filter compare levels with &lt;= and &lt;, and
/// Debug sits below Info.
/// </summary>
public enum AlertLevels { Debug = -1, Info = 0, Warn = 1, Error = 2, Fatal = 3 }

public interface ILogger
{
    /// <summary>
    /// The compiler fills the caller parameters. Pass them explicitly only to report another
    /// location.
    /// </summary>
    void Log(AlertLevels level, string message, Exception exception = null, [CallerMemberName] string caller = null, [CallerFilePath] string file = null, [CallerLineNumber] int line = 0);
    IDisposable LogicalScope(
        string? scopeName = null,
        [CallerMemberName] string caller = "",
        [CallerFilePath] string file = "",
        [CallerLineNumber] int line = 0);
    IDisposable LogicalScope(
        AlertLevels level,
        string? scopeName = null,
        [CallerMemberName] string caller = "",
        [CallerFilePath] string file = "",
        [CallerLineNumber] int line = 0);
}
