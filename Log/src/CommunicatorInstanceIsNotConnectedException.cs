/*
 * Exception for a communicator that is not connected; it reports as a warning and its IgnoreSentry
 * flag keeps it out of Sentry events.
 */
using System;

namespace Log;

public class CommunicatorInstanceIsNotConnectedException : KnownException
{
    public override AlertLevels LogLevel => AlertLevels.Warn;
    public override bool IgnoreSentry => true;

    public CommunicatorInstanceIsNotConnectedException()
        : base("Communicator is not connected.")
    {
    }

    public CommunicatorInstanceIsNotConnectedException(string message)
        : base(message)
    {
    }

    public CommunicatorInstanceIsNotConnectedException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
