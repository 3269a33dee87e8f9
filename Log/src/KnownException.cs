/*
 * Base for expected exceptions that carry their own log level and Sentry opt-out, both read by
 * SentryLogger; ToString returns only the message.
 */
using System;

namespace Log;

public abstract class KnownException : Exception
{
    public abstract AlertLevels LogLevel { get; }
    public abstract bool IgnoreSentry { get; }

    protected KnownException(string message)
        : base(message)
    {
    }

    protected KnownException(string message, Exception innerException)
        : base(message, innerException)
    {
    }

    public override string ToString()
    {
        return Message;
    }
}
