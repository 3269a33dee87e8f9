/*
 * Defines the severity scale and the contract the console and file loggers implement. Log writes
 * one message, and LogicalScope opens a scope that closes when the returned object is disposed;
 * the caller attributes let the compiler fill in member, file and line.
 */
using System;
using System.Runtime.CompilerServices;

namespace Log;

public enum AlertLevels
{
    /// <summary>
    /// SentryLogger compares these numerically, so Debug at -1 ranks lowest and Fatal at 3 highest.
    /// </summary>
    Debug = -1, Info = 0, Warn = 1, Error = 2, Fatal = 3,

    // Other names that callers use, each the nearest of the five by meaning.
    Trace = Debug, TRACE = Debug, TraceLocals = Debug, Verbose = Debug, DEV = Debug, ExtraLogging = Debug, None = Debug,
    Information = Info, Informational = Info, INFO = Info, INFORM = Info, Change = Info, System = Info,
    Warning = Warn, WARN = Warn, Medium = Warn,
    ERROR = Error, SystemError = Error,
    Critical = Fatal, CRITICAL = Fatal, Urgent = Fatal
}

public interface ILogger
{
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
