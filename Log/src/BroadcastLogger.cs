/*
 * Forwards each Log call, in registration order, to every logger added to one shared instance; the
 * list is static, so registrations last for the whole process.
 */
using System.Collections.Generic;

namespace Log
{
    public class BroadcastLogger : ILogger
    {
        private static readonly BroadcastLogger instance = new BroadcastLogger();
        private static readonly List<ILogger> loggers = new List<ILogger>();
        private BroadcastLogger() { }
        public static BroadcastLogger Instance { get { return instance; } }

        public void AddLoggers(params ILogger[] loggers)
        {
            // A logger added twice is called twice for every message.
            System.Array.ForEach(loggers, l => BroadcastLogger.loggers.Add(l));
        }

        public void Log(AlertLevels level, string message)
        {
            loggers.ForEach(l => l.Log(level, message));
        }

        public void Log(AlertLevels level, string message, params object[] args)
        {
            loggers.ForEach(l => l.Log(level, message, args));
        }

    }
}
