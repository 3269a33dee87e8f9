/*
 * Writes colored, timestamped log lines to the console, indented by how many logical scopes are
 * open in the current async flow. Log and LogicalScope both read that depth from
 * ConsoleLogicalContext, an AsyncLocal stack of scope names. LogicalScope pushes a name, prints
 * START one level deeper, and returns a ScopeLogger whose Dispose prints END at that same level
 * and then pops the stack. All output goes through LogCore, which holds one lock per line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Log;

public class ConsoleLogger : ILogger
{
    /// <summary>
    /// Held while the color is changed, the line is written and the color is restored, so lines
    /// from different threads do not mix colors.
    /// </summary>
    private static readonly object _lock = new object();

    public static ConsoleLogger Instance => instance;
    private static readonly ConsoleLogger instance = new ConsoleLogger();

    private ConsoleLogger()
    {
    }

    public void Log(AlertLevels level, string message, Exception exception = null, [System.Runtime.CompilerServices.CallerMemberName] string caller = null, [System.Runtime.CompilerServices.CallerFilePath] string file = null, [System.Runtime.CompilerServices.CallerLineNumber] int line = 0)
    {
        // Depth counts the scopes open in this async flow; outside any scope it is 0 and the line
        // gets no tree prefix.
        var depth = ConsoleLogicalContext.CurrentDepth;

        // Log the actual message
        LogCore(level, message, depth, caller, file, line);
    }

    private void LogWithIndent(AlertLevels level, string message, int depth, string caller, string file, int line)
    {
        LogCore(level, message, depth, caller, file, line);
    }

    private void LogCore(AlertLevels level, string message, int depth, string caller, string file, int line)
    {
        // A null file path yields an empty name here, so the source reads like ".Method()".
        var sourceInfo = Path.GetFileNameWithoutExtension(file) + "." + caller + "()";

        var indent = "";
        // Tree prefix: depth 1 gives "+-- " and depth 3 gives "|   |   +-- ", one bar column for
        // each level above the last.
        if (depth > 0)
        {
            for (var i = 1; i < depth; i++)
                indent += "|   ";
            indent += "+-- ";
        }

        var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss,fff");
        // Thread id is right-aligned in three characters, so thread 7 prints as "  7"; the level
        // name is left-aligned in five.
        var threadId = Thread.CurrentThread.ManagedThreadId.ToString().PadLeft(3);
        var formattedMessage = $"{timestamp} [{threadId}] {level,-5} {indent}{sourceInfo} - {message}";

        lock (_lock)
        {
            var originalColor = Console.ForegroundColor;
            Console.ForegroundColor = GetColor(level);
            // Debug lines are not printed, which also hides START and END for scopes opened with
            // the default Debug level.
            if (level!= AlertLevels.Debug)
                Console.WriteLine(formattedMessage);
            Console.ForegroundColor = originalColor;
        }
    }

    private static ConsoleColor GetColor(AlertLevels level)
    {
        return level switch
        {
            AlertLevels.Info => ConsoleColor.White,
            AlertLevels.Warn => ConsoleColor.Yellow,
            AlertLevels.Debug => ConsoleColor.Gray,
            AlertLevels.Error => ConsoleColor.Red,
            AlertLevels.Fatal => ConsoleColor.Magenta,
            _ => ConsoleColor.White
        };
    }

    // Console-safe LogicalScope that doesn't leak ThreadContext
    public IDisposable LogicalScope(string scopeName = null, [System.Runtime.CompilerServices.CallerMemberName] string caller = "", [System.Runtime.CompilerServices.CallerFilePath] string file = "", [System.Runtime.CompilerServices.CallerLineNumber] int line = 0)
    {
        return LogicalScope(AlertLevels.Debug, scopeName, caller, file, line);
    }
    public IDisposable LogicalScope(AlertLevels level, string scopeName, string caller, string file, int line)
    {
        // Generate explicit scope name based on calling location
        if (string.IsNullOrEmpty(scopeName))
        {
            // Without an explicit name the scope is named after its caller, for example
            // "Worker.Run()" for Run in Worker.cs.
            scopeName = Path.GetFileNameWithoutExtension(file) + "." + caller + "()";
        }

        // Track depth ourselves
        var currentDepth = ConsoleLogicalContext.CurrentDepth;

        // Push scope name onto our own console-safe stack
        var scopeDisposable = ConsoleLogicalContext.Push(scopeName);

        // Log start at the new indent level
        LogWithIndent(level, "START", currentDepth + 1, caller, file, line);

        // The stored depth is reused for END instead of re-reading the stack, so START and END
        // line up.
        return new ScopeLogger(level, this, caller, file, line, scopeDisposable, currentDepth + 1);
    }

    private class ScopeLogger : IDisposable
    {
        private readonly AlertLevels _level;
        private readonly ConsoleLogger _logger;
        private readonly string _caller;
        private readonly string _file;
        private readonly int _line;
        private readonly int _indentLevel;
        private readonly IDisposable _scopeDisposable;
        private bool _disposed = false;

        public ScopeLogger(AlertLevels level, ConsoleLogger logger, string caller, string file, int line, IDisposable scopeDisposable, int indentLevel)
        {
            _level = level;
            _logger = logger;
            _caller = caller;
            _file = file;
            _line = line;
            _scopeDisposable = scopeDisposable;
            _indentLevel = indentLevel;
        }

        public void Dispose()
        {
            // The flag makes repeated Dispose calls harmless: END is printed and the stack popped
            // once.
            if (!_disposed)
            {
                // Log the end at the correct indent level (same as START)
                _logger.LogWithIndent(_level, "END", _indentLevel, _caller, _file, _line);
                _scopeDisposable.Dispose();
                _disposed = true;
            }
        }
    }

    // Console-specific logical context that doesn't leak ThreadContext
    private class ConsoleLogicalContext
    {
        /// <summary>
        /// AsyncLocal lets the stack reference follow awaits across threads; the Stack itself is
        /// created on the first Push.
        /// </summary>
        private static readonly AsyncLocal<System.Collections.Generic.Stack<string>> _stack = new AsyncLocal<System.Collections.Generic.Stack<string>>();

        public static int CurrentDepth => _stack.Value?.Count ?? 0;

        public static IDisposable Push(string scope)
        {
            // Initialize async-local stack if needed
            if (_stack.Value == null)
            {
                _stack.Value = new System.Collections.Generic.Stack<string>();
            }

            _stack.Value.Push(scope);
            return new ContextDisposable();
        }

        private class ContextDisposable : IDisposable
        {
            private bool _disposed = false;

            public void Dispose()
            {
                // Pops whatever name is on top, so scopes are expected to close in reverse order
                // of opening; a missing or empty stack makes this a no-op.
                if (!_disposed && _stack.Value != null && _stack.Value.Count > 0)
                {
                    _stack.Value.Pop();
                    _disposed = true;
                }
            }
        }
    }
}
