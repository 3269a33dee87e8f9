/*
 * Records a message prefixed with the caller's file path, line and member name, which the compiler
 * fills in.
 */
using System.Runtime.CompilerServices;

namespace Log
{
    public class TraceMessage
    {
        private readonly string message;

        public TraceMessage(string message,
                            [CallerFilePath] string file = "",
                            [CallerLineNumber] int line = 0,
                            [CallerMemberName] string member = "")
        {
            this.message = string.Format("{0}:{1} {2}() - {3}", file, line, member, message);
        }

        public override string ToString()
        {
            return message;
        }
    }
}
