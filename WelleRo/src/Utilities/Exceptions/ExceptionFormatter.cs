namespace WelleRo.Utilities.Exceptions
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Reflection;
    using System.Text;
    using System.Text.RegularExpressions;

    /// <summary>
    /// The formatter for <see cref="Exception"/> types.
    /// </summary>
    public class ExceptionFormatter
    {
        /// <summary>
        /// The options for including various <see cref="Exception"/> properties in log entries.
        /// </summary>
        [Flags]
        public enum Options
        {
            /// <summary>
            /// Include the <see cref="Exception"/>'s class name.
            /// </summary>
            ClassName = 0x1,

            /// <summary>
            /// Include the <see cref="Exception.Data"/>.
            /// </summary>
            Data = 0x2,

            /// <summary>
            /// Include the <see cref="Win32Exception.ErrorCode"/> or the <see cref="Exception.HResult"/>. Numberic error codes containing raw data relevant for deeper investigation.
            /// </summary>
            ErrorCode = 0x4,

            /// <summary>
            /// Include the <see cref="Exception.InnerException"/>.
            /// </summary>
            InnerExceptions = 0x8,

            /// <summary>
            /// Include each <see cref="Exception"/>'s <see cref="Exception.Message"/>.
            /// </summary>
            Message = 0x10,

            /// <summary>
            /// Include each <see cref="Exception"/>'s <see cref="Exception.StackTrace"/>.
            /// </summary>
            StackTrace = 0x20,

            /// <summary>
            /// Include each <see cref="Exception"/>'s <see cref="Exception.TargetSite"/>.
            /// </summary>
            TargetSite = 0x40,

            /// <summary>
            /// Include each stack frame's <see cref="StackFrame.GetFileLineNumber"/> when the <see cref="Options.StackTrace"/> and <see cref="Options.Restrict"/> options are provided.
            /// </summary>
            /// <remarks>
            /// These values are only available when debug symbols are present.
            /// </remarks>
            IncludeLineNumbers = 0x80,

            /// <summary>
            /// When included, flattens an <see cref="AggregateException"/> and includes each of its inner exceptions.
            /// </summary>
            FlattenAggregates = 0x100,

            /// <summary>
            /// When included, formats the stack trace as a compact list of type and method names.
            /// </summary>
            Restrict = 0x200,

            /// <summary>
            /// A reasonable set of options for a production application.
            /// </summary>
            Default = ClassName | InnerExceptions | StackTrace | TargetSite | FlattenAggregates | Restrict,
        }

        /// <summary>
        /// Defines the character that separates entities of <see cref="Exception"/>.
        /// </summary>
        private const char Delimiter = ',';

        /// <summary>
        /// Defines the character that represents the start of an <see cref="Exception"/>.
        /// </summary>
        private const char OpeningCharacter = '{';

        /// <summary>
        /// Defines the character that represents the close of an <see cref="Exception"/>.
        /// </summary>
        private const char ClosingCharacter = '}';

        /// <summary>
        /// Defines the character that represents the start of a list of <see cref="Exception"/>.
        /// </summary>
        private const char OpenListCharacter = '[';

        /// <summary>
        /// Defines the character that represents the end of a list of <see cref="Exception"/>.
        /// </summary>
        private const char CloseListCharacter = ']';

        /// <summary>
        /// Defines the character used in place of an unknown value.
        /// </summary>
        private const char OpeningUnknownCharacter = '(';

        /// <summary>
        /// Defines the character used in place of an unknown value.
        /// </summary>
        private const char ClosingUnknownCharacter = ')';

        /// <summary>
        /// Defines the value's marker character for <see cref="Exception"/> names.
        /// </summary>
        private const char ExceptionNameSeparator = ':';

        /// <summary>
        /// Defines the value's marker character for text values.
        /// </summary>
        private const char TextMarker = '"';

        /// <summary>
        /// Defines the character used in place for indicating an escaped string.
        /// </summary>
        private const char EscapeSymbol = '\\';

        /// <summary>
        /// Defines the value's marker character for <see cref="Exception"/> properties.
        /// </summary>
        private const char PropertyNameSeparator = ':';

        /// <summary>
        /// The character comprising a list of <see cref="StackTrace"/> values.
        /// </summary>
        private const char StackFrameSeparator = '>';

        /// <summary>
        /// The default text representation of a <see langword="null"/> entity.
        /// </summary>
        private const string NullString = "null";

        /// <summary>
        /// Formats the <see cref="Exception"/>.
        /// </summary>
        /// <param name="exception">The exception to format.</param>
        /// <param name="options">
        /// The options for exception to string.
        /// Control which parts of the exception are included in the resulting string.
        /// </param>
        /// <param name="depth">
        /// Indicates how deep to traverse inner exceptions.
        /// A value of -1 signifies to visit all inner exceptions.</param>
        /// <returns>A formatted <see cref="string"/>.</returns>
        public string Format(Exception exception, Options options = Options.Default, int depth = -1)
        {
            // The output wraps the whole tree in braces, for example
            // {System.Exception:{StackTrace:"...",TargetSite:"T.M"}}.
            StringBuilder builder = new StringBuilder(128);

            builder.Append(OpeningCharacter);
            // The depth count starts at 0 for the outermost exception. Any negative maxDepth means
            // there is no limit.
            this.RecursivelyFormat(exception, options, builder, 0, depth);
            builder.Append(ClosingCharacter);

            return builder.ToString();
        }

        /// <summary>
        /// A debug-friendly wrapper for the method <see cref="Format(Exception, Options, int)"/>.
        /// </summary>
        /// <param name="exception">The exception.</param>
        /// <param name="options">The formatting options.</param>
        /// <param name="depth">The conversion depth.</param>
        /// <returns>The same results as <see cref="Format(Exception, Options, int)"/>. When <paramref name="exception"/> is <see langword="null"/>, <see cref="string.Empty"/>.</returns>
        public string FormatDebug(Exception exception, Options options = Options.Default, int depth = -1)
        {
            // Unlike Format, which writes "Exception:{null}" for a null exception, this returns an
            // empty string.
            if (exception == null)
            {
                return string.Empty;
            }

            return this.Format(exception, options, depth);
        }

        /// <summary>
        /// Formats the <paramref name="exception"/>.
        /// </summary>
        /// <param name="exception">The exception to format. May be <see langword="null"/>.</param>
        /// <param name="options">The options for guiding the formatting.</param>
        /// <param name="currentDepth">The current depth.</param>
        /// <param name="maxDepth">The maximum depth to traverse. A value of <see langword="-1"/> indicates to visit all inner exceptions.</param>
        /// <param name="builder">The <see cref="StringBuilder"/> to use for building the list.</param>
        private void RecursivelyFormat(Exception exception, Options options, StringBuilder builder, int currentDepth, int maxDepth)
        {
            if (builder == null)
            {
                throw new ArgumentNullException(nameof(builder));
            }

            // Without the ClassName option, every exception, including a null one, is labeled
            // plainly "Exception".
            string name = exception != null && this.Contains(options, Options.ClassName) ? exception.GetType().ToString() : "Exception";

            builder.Append(name);
            builder.Append(ExceptionNameSeparator);
            builder.Append(OpeningCharacter);

            if (exception == null)
            {
                builder.Append(NullString);
            }
            else
            {
                // Each property ends with a delimiter. The recursion branches below either trim it
                // or follow it with the inner part.
                this.AddPropertiesByOption(exception, options, builder);

                // Recursively traverse if possible.
                if (currentDepth < maxDepth || maxDepth < 0)
                {
                    // The aggregate branch replaces the InnerException branch, so an aggregate
                    // never writes InnerException as well.
                    if (exception is AggregateException && this.Contains(options, Options.FlattenAggregates))
                    {
                        AggregateException aggregate = (AggregateException)exception;
                        // Flatten pulls nested aggregates up into one list, so inner aggregates
                        // show as their leaf exceptions.
                        aggregate = aggregate.Flatten();
                        // When the flattened list is empty, the last property's trailing delimiter
                        // stays in the output.
                        if (aggregate.InnerExceptions != null && aggregate.InnerExceptions.Count > 0)
                        {
                            builder.Append("InnerExceptions");
                            builder.Append(PropertyNameSeparator);

                            builder.Append(OpenListCharacter);
                            foreach (Exception inner in aggregate.InnerExceptions)
                            {
                                // Each entry is written as "Type:{...}" and followed by a
                                // delimiter. The last one is trimmed after the loop.
                                this.RecursivelyFormat(inner, options, builder, currentDepth + 1, maxDepth);
                                builder.Append(Delimiter);
                            }

                            this.TrimTrailingDelimeter(builder);
                            builder.Append(CloseListCharacter);
                        }
                    }
                    else if (exception.InnerException != null && this.Contains(options, Options.InnerExceptions))
                    {
                        builder.Append("InnerException");
                        builder.Append(PropertyNameSeparator);

                        builder.Append(OpeningCharacter);
                        // The inner exception gets its own braces inside the InnerException
                        // braces.
                        this.RecursivelyFormat(exception.InnerException, options, builder, currentDepth + 1, maxDepth);
                        this.TrimTrailingDelimeter(builder);
                        builder.Append(ClosingCharacter);
                    }
                    else
                    {
                        this.TrimTrailingDelimeter(builder);
                    }
                }
                else if (exception.InnerException != null)
                {
                    // This note is added after the last property's delimiter, which is not trimmed
                    // here.
                    builder.Append($"({nameof(maxDepth)} of {maxDepth} reached)");
                }
            }

            builder.Append(ClosingCharacter);
        }

        /// <summary>
        /// Trims the trailing value of the given delimiter, if it is last value in the <paramref name="builder"/>.
        /// </summary>
        /// <param name="builder">The <see cref="StringBuilder"/> to use for building the string.</param>
        /// <param name="delimiter">The delimiter.</param>
        /// <exception cref="ArgumentNullException">When <paramref name="builder"/> is <see langword="null"/>.</exception>
        private void TrimTrailingDelimeter(StringBuilder builder, char delimiter = Delimiter)
        {
            if (builder == null)
            {
                throw new ArgumentNullException(nameof(builder));
            }

            // Only one trailing delimiter is removed. An empty builder is left unchanged.
            if (builder.Length > 0 && builder[builder.Length - 1] == delimiter)
            {
                builder.Remove(builder.Length - 1, 1);
            }
        }

        /// <summary>
        /// Adds the <paramref name="exception"/> properties specified in <paramref name="options"/> to the <paramref name="builder"/>.
        /// </summary>
        /// <param name="exception">The exception.</param>
        /// <param name="options">The options.</param>
        /// <param name="builder">The <see cref="StringBuilder"/> to use for building the string.</param>
        /// <remarks>
        /// <paramref name="exception"/> is allowed to be null, and will return for no action.
        /// </remarks>
        private void AddPropertiesByOption(Exception exception, Options options, StringBuilder builder)
        {
            if (exception == null)
            {
                return;
            }

            if (builder == null)
            {
                throw new ArgumentNullException(nameof(builder));
            }

            // Data
            if (this.Contains(options, Options.Data))
            {
                System.Collections.IDictionary data = exception.Data;
                // The capacity is a rough guess only, and the builder grows as needed.
                StringBuilder dataBuilder = new StringBuilder(data.Count * 4);
                dataBuilder.Append(OpeningCharacter);

                foreach (object key in data.Keys)
                {
                    if (key != null)
                    {
                        // Each entry is written to dataBuilder, so the pairs appear inside the
                        // Data property that follows.
                        this.AddProperty(key.ToString(), data[key]?.ToString(), dataBuilder, markName: true);
                    }
                }

                this.TrimTrailingDelimeter(dataBuilder);
                dataBuilder.Append(ClosingCharacter);

                string dataText = dataBuilder.ToString();
                // The text is already formatted, so it is written as it stands.
                builder.Append(nameof(Exception.Data)).Append(PropertyNameSeparator).Append(dataText).Append(Delimiter);
            }

            // ErrorCode
            //    We prefer the Win32 error code when the Win32Exception is specified instead that HResult equivalent,
            //    for those cases when they disagree. 
            if (this.Contains(options, Options.ErrorCode))
            {
                if (exception is Win32Exception win32Exception)
                {
                    // ErrorCode here is the HRESULT form. NativeErrorCode is the raw Win32 code,
                    // and both are written as "code (hresult)".
                    var hResult = win32Exception.ErrorCode;
                    var win32Error = win32Exception.NativeErrorCode;
                    this.AddProperty("ErrorCode", $"{win32Error} ({hResult})", builder, markValue: true);
                }
                else
                {
                    this.AddProperty(nameof(Exception.HResult), exception.HResult, builder, markValue: true);
                }
            }

            // Message
            if (this.Contains(options, Options.Message))
            {
                this.AddProperty(nameof(Exception.Message), exception.Message, builder, markValue: true);
            }

            // ParamName
            if (exception is ArgumentException arugmentException)
            {
                var parameterName = arugmentException.ParamName;
                this.AddProperty("ParameterNamer", parameterName, builder, markValue: true);
            }

            // StackTrace
            if (this.Contains(options, Options.StackTrace))
            {
                // Because of the else below, TargetSite is written only when StackTrace is off,
                // even if both options are set.
                this.AddProperty(nameof(Exception.StackTrace), this.FormatTrace(exception, options), builder, markValue: true);
            }

            // TargetSite
            else if (this.Contains(options, Options.TargetSite))
            {
                string name = null;

                MethodBase method = exception.TargetSite;
                if (method != null)
                {
                    // A method has no DeclaringType when it is global, dynamic or a module-level
                    // method.
                    string type = method.DeclaringType?.Name ?? this.FormatAsUnknown("type");
                    string method_name = method.Name;
                    name = type + '.' + method_name;
                }

                this.AddProperty(nameof(Exception.TargetSite), name, builder, markValue: true);
            }
        }

        /// <summary>
        /// Adds a pair of name and value to the <paramref name="builder"/>.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="value">The value.</param>
        /// <param name="builder">The <see cref="StringBuilder"/> to use for building the string.</param>
        /// <param name="markName">Indicates whether to mark the <paramref name="name"/>.</param>
        /// <param name="markValue">Indicates whether to mark the <paramref name="value"/>.</param>
        private void AddProperty(string name, object value, StringBuilder builder, bool markName = false, bool markValue = true)
        {
            // A null builder makes this a no-op instead of an exception, unlike the other helpers.
            if (builder == null)
            {
                return;
            }

            if (markName)
            {
                this.AddAsText(name, builder);
            }
            else
            {
                builder.Append(name);
            }

            builder.Append(PropertyNameSeparator);

            // A value not marked as text, or a null value, is always written as null. An unmarked
            // value is never written as it stands.
            if (markValue && value != null)
            {
                this.AddAsText(value.ToString(), builder);
            }
            else
            {
                builder.Append(NullString);
            }

            builder.Append(Delimiter);
        }

        /// <summary>
        /// Adds the given property value as formatted text to the <paramref name="builder"/>.
        /// </summary>
        /// <param name="toAdd">The property value to add.</param>
        /// <param name="builder">The <see cref="StringBuilder"/> to use for building the string.</param>
        private void AddAsText(string toAdd, StringBuilder builder)
        {
            // Values are quoted, and inner quotes are escaped by EscapeAndFlatten so that they do
            // not end the quoted text.
            _ = builder?
                .Append(TextMarker)
                .Append(this.EscapeAndFlatten(toAdd))
                .Append(TextMarker);
        }

        /// <summary>
        /// Extracts a collection of '>' delimited methods.
        /// </summary>
        /// <param name="exception">The exception to extract the trace from.</param>
        /// <param name="options">The options.</param>
        /// <returns>The concatenation of the stack trace methods, separated by '>'.</returns>
        private string FormatTrace(Exception exception, Options options)
        {
            string trace = null;

            if (exception != null)
            {
                if (this.Contains(options, Options.Restrict))
                {
                    // When line numbers are requested, capture the file information as well.
                    StackTrace stackTrace = this.Contains(options, Options.IncludeLineNumbers)
                        ? new StackTrace(exception, fNeedFileInfo: true)
                        : new StackTrace(exception);

                    StackFrame[] frames = stackTrace.GetFrames();

                    StringBuilder frameBuilder = new StringBuilder(64);

                    // The list of frames could be null.
                    if (frames != null)
                    {
                        foreach (StackFrame frame in frames)
                        {
                            // A frame could also be null
                            if (frame == null)
                            {
                                frameBuilder.Append(this.FormatAsUnknown("frame"));
                            }
                            else
                            {
                                MethodBase frameMethod = frame.GetMethod();

                                if (frameMethod == null)
                                {
                                    frameBuilder.Append(this.FormatAsUnknown("method"));
                                }
                                else
                                {
                                    string type = frameMethod.DeclaringType?.Name
                                        ?? this.FormatAsUnknown("type");
                                    string method = frameMethod.Name;
                                    // Only the short type name is kept, without the namespace, to
                                    // keep the trace compact, for example Parser.Read>Loader.Load.
                                    frameBuilder.Append(type + '.' + method);
                                }

                                if (this.Contains(options, Options.IncludeLineNumbers))
                                {
                                    // The same ':' used for property names separates the line
                                    // number, for example Parser.Read:42.
                                    frameBuilder.Append($"{PropertyNameSeparator}{frame.GetFileLineNumber()}");
                                }
                            }

                            frameBuilder.Append(StackFrameSeparator);
                        }

                        // Removes the '>' after the last frame. An empty frame list gives an empty
                        // string.
                        this.TrimTrailingDelimeter(frameBuilder, StackFrameSeparator);
                    }

                    trace = frameBuilder.ToString();
                }
                else
                {
                    // The full framework trace is used here, and the lines below fold it onto one
                    // line.
                    trace = exception.StackTrace;
                }
            }

            if (!string.IsNullOrEmpty(trace))
            {
                // Line breaks become spaces and runs of white space shrink to one, so the trace
                // stays on a single log line.
                trace = trace.Replace(Environment.NewLine, " ");
                trace = Regex.Replace(trace, @"\s+", " "); // Condense white space
            }

            return trace;
        }

        /// <summary>
        /// Formats the give value name as an 'unknown' value.
        /// </summary>
        /// <param name="valueName">The name of the value.</param>
        /// <returns>The formatted string.</returns>
        /// <example>Some usages are type, method, etc.</example>
        private string FormatAsUnknown(string valueName)
        {
            // '(unknown [value])'
            return $"{OpeningUnknownCharacter}unknown {valueName}{ClosingUnknownCharacter}";
        }

        /// <summary>
        /// Returns an escaped value with marker characters escaped and new line characters removed.
        /// </summary>
        /// <param name="value">The value to operate on.</param>
        /// <returns>The modified copy.</returns>
        private string EscapeAndFlatten(string value)
        {
            // Only the quote is escaped. Backslashes are left alone, so a value ending in '\' can
            // run into the closing quote. CR-LF is removed before a lone LF. A lone CR stays.
            return value?.Replace($"{TextMarker}", $"{EscapeSymbol}{TextMarker}")
                        .Replace(Environment.NewLine, string.Empty)
                        .Replace("\n", string.Empty);
        }

        /// <summary>
        /// A convenience method for testing the presence of a <see cref="Options"/> flag.
        /// </summary>
        /// <param name="formatOptions">The currently defined options.</param>
        /// <param name="option">The option to compare.</param>
        /// <returns>A value of <see langword="true"/> indicates the presence of the option; otherwise <see langword="false"/>.</returns>
        private bool Contains(Options formatOptions, Options option)
        {
            // This tests that all bits are set, so a combined value such as Default matches only
            // when every one of its flags is present.
            return (formatOptions & option) == option;
        }
    }
}
