/*
 * Writes log lines through log4net to a size-rolling file and to trace output, indented by the
 * depth of log4net's NDC stack, and then hands them to SentryLogger.Handle. Configure must run
 * once first; until then LogCore prints a plain console line and returns before reaching Sentry.
 * LogicalScope pushes a name onto the NDC stack and logs START, and the returned ScopeLogger logs
 * END at the same depth and pops it. Scope setup and teardown catch their own exceptions.
 */
using System;
using System.IO;
using log4net;
using log4net.Appender;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace Log;

public class FileLogger : ILogger
{
    /// <summary>
    /// log4net pattern: date, thread name padded or cut to three characters, level left-aligned in
    /// five, then the message and a newline; LogCore puts the tree prefix and source inside the
    /// message.
    /// </summary>
    private static readonly string LogPattern = "%d [%3.3thread] %-5p %m%n";
    private static ILog _logger;
    /// <summary>
    /// While false, LogCore falls back to console output and skips Sentry.
    /// </summary>
    private static bool _isConfigured = false;
    private static readonly FileLogger _instance = new FileLogger();

    private FileLogger() { }

    public static FileLogger Instance => _instance;

    /// <summary>
    /// Defaults are zero backup files and 10 MiB (10 * 1024 * 1024 bytes) per file. A second call
    /// logs an error and throws instead of adding more appenders.
    /// </summary>
    public static void Configure(string path, int maxFileCount = 0, long maxFileSize = 10 * 1024 * 1024)
    {
        if (_isConfigured)
        {
            Instance.Log(AlertLevels.Error, "Configure called more than once");
            throw new InvalidOperationException("File logger already configured");
        }

        ConfigureLog4Net(path, maxFileCount, maxFileSize);
        _isConfigured = true;
    }

    private static void ConfigureLog4Net(string path, int maxFileCount, long maxFileSize)
    {
        // Appenders go on the root of the default repository, so the "log" logger obtained below
        // writes to both trace output and the file.
        var hierarchy = (Hierarchy)log4net.LogManager.GetRepository();
        var patternLayout = new PatternLayout { ConversionPattern = LogPattern };
        patternLayout.ActivateOptions();

        var traceAppender = new TraceAppender
        {
            Layout = patternLayout
        };
        traceAppender.ActivateOptions();
        hierarchy.Root.AddAppender(traceAppender);

        // Rolls by size only. StaticLogFileName keeps writing to the configured path, and with
        // zero backups log4net truncates the file when it rolls. MinimalLock opens the file only
        // while writing.
        var rollingFileAppender = new RollingFileAppender
        {
            Layout = patternLayout,
            AppendToFile = true,
            RollingStyle = RollingFileAppender.RollingMode.Size,
            MaxSizeRollBackups = maxFileCount,
            MaxFileSize = maxFileSize,
            StaticLogFileName = true,
            File = path,
            LockingModel = new FileAppender.MinimalLock()
        };
        rollingFileAppender.ActivateOptions();
        hierarchy.Root.AddAppender(rollingFileAppender);

        // Root accepts every level; Debug is still dropped earlier, in LogCore.
        hierarchy.Root.Level = log4net.Core.Level.All;
        hierarchy.Configured = true;

        // _logger is assigned before Configure sets _isConfigured, so LogCore never sees the flag
        // without the logger.
        _logger = log4net.LogManager.GetLogger("log");
    }

    public void Log(AlertLevels level, string message, Exception exception = null,
        [System.Runtime.CompilerServices.CallerMemberName] string caller = null,
        [System.Runtime.CompilerServices.CallerFilePath] string file = null,
        [System.Runtime.CompilerServices.CallerLineNumber] int line = 0)
    {
        // Depth is the number of names on log4net's per-thread NDC stack, which LogicalScope
        // pushes to.
        var depth = log4net.ThreadContext.Stacks["NDC"].Count;

        LogCore(level, message, depth, caller, file, line, exception);
    }

    private void LogWithIndent(AlertLevels level, string message, int depth, string caller, string file, int line)
    {
        LogCore(level, message, depth, caller, file, line);
    }

    private void LogCore(AlertLevels level, string message, int depth, string caller, string file, int line, Exception? exception = null)
    {
        var sourceInfo = Path.GetFileNameWithoutExtension(file) + "." + caller + "()";
        // Depth 2 makes one "|", which expands to "|   ", then "+-- " is added, giving "|   +-- ";
        // Math.Max keeps depth 0 from a negative count.
        var formattedMessage = new string('|', Math.Max(0, depth - 1)).Replace("|", "|   ") +
                               (depth > 0 ? "+-- " : "") + sourceInfo + " - " + message;

        if (!_isConfigured)
        {
            // The fallback prints only the raw message, without source or indent, and its return
            // skips Sentry.
            Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss,fff} {level} - {message}");
            return;
        }

        try
        {
            // Debug is not written; a value outside the five named levels is written as an error.
            switch (level)
            {
                case AlertLevels.Info:
                    _logger.Info(formattedMessage);
                    break;
                case AlertLevels.Warn:
                    _logger.Warn(formattedMessage);
                    break;
                case AlertLevels.Error:
                    _logger.Error(formattedMessage);
                    break;
                case AlertLevels.Fatal:
                    _logger.Fatal(formattedMessage);
                    break;
                case AlertLevels.Debug:
                    break;
                default:
                    _logger.Error(formattedMessage);
                    break;
            }
        }
        catch (Exception e)
        {
            // Reports the failed write through the same logger, with the exception attached.
            _logger?.Error($"Error while trying to log message to log file. \"{message}\"", e);
        }

        // Forward to high-level Sentry wrapper: single point of enqueue
        SentryLogger.Handle(level, formattedMessage, exception);
    }

    public IDisposable LogicalScope(
        AlertLevels level,
        string? scopeName = null,
        [System.Runtime.CompilerServices.CallerMemberName] string caller = "",
        [System.Runtime.CompilerServices.CallerFilePath] string file = "",
        [System.Runtime.CompilerServices.CallerLineNumber] int line = 0)
    {
        try
        {
            // Generate explicit scope name based on calling location
            if (string.IsNullOrEmpty(scopeName))
            {
                scopeName = Path.GetFileNameWithoutExtension(file) + "." + caller + "()";
            }

            // Track depth before pushing scope
            int currentDepth = log4net.ThreadContext.Stacks["NDC"].Count;

            // Push explicit scope name onto NDC stack
            IDisposable ndcDisposable = log4net.ThreadContext.Stacks["NDC"].Push(scopeName);

            // Log start at the new indent level
            LogWithIndent(level, "START", currentDepth + 1, caller, file, line);

            // END reuses currentDepth + 1, so it lines up with START whatever the NDC count is at
            // dispose time.
            return new ScopeLogger(level, this, caller, file, line, ndcDisposable, currentDepth + 1);
        }
        catch
        {
            // Never let scope initialization break real work
            return NoopScope.Instance;
        }
    }

    /// <summary>
    /// Short convenience method for starting a logical scope at Debug level by default.
    /// Example usage: using (logger.LogicalScope()) { ... }
    /// </summary>
    public IDisposable LogicalScope(
        string? scopeName = null,
        [System.Runtime.CompilerServices.CallerMemberName] string caller = "",
        [System.Runtime.CompilerServices.CallerFilePath] string file = "",
        [System.Runtime.CompilerServices.CallerLineNumber] int line = 0)
    {
        return LogicalScope(AlertLevels.Debug, scopeName, caller, file, line);
    }

    /// <summary>
    /// Returned when scope setup throws; it holds no state, so one shared instance serves every
    /// failure.
    /// </summary>
    private class NoopScope : IDisposable
    {
        public static readonly NoopScope Instance = new NoopScope();
        private NoopScope() { }
        public void Dispose() { }
    }

    private class ScopeLogger : IDisposable
    {
        private readonly AlertLevels _level;
        private readonly FileLogger _logger;
        private readonly string _caller;
        private readonly string _file;
        private readonly int _line;
        private readonly int _indentLevel;
        private readonly IDisposable _ndcDisposable;
        private bool _disposed = false;

        public ScopeLogger(
            AlertLevels level,
            FileLogger logger,
            string caller,
            string file,
            int line,
            IDisposable ndcDisposable,
            int indentLevel)
        {
            _level = level;
            _logger = logger;
            _caller = caller;
            _file = file;
            _line = line;
            _ndcDisposable = ndcDisposable;
            _indentLevel = indentLevel;
        }

        public void Dispose()
        {
            if (_disposed)
                return;

            // END is logged before the NDC pop, and each step has its own catch, so a failed log
            // line still lets the stack be popped.
            try
            {
                // Log the end at the correct indent level (same as START)
                _logger.LogWithIndent(_level, "END", _indentLevel, _caller, _file, _line);
            }
            catch
            {
                // Ignore logging failures on dispose
            }

            try
            {
                _ndcDisposable?.Dispose();
            }
            catch
            {
                // Ignore NDC disposal issues
            }

            // Set even when a step failed, so a failed teardown is not retried.
            _disposed = true;
        }
    }
}
