/*
 * Declares the Catel messages about connections, servers and alerts. Each message that carries
 * data derives from MessageBase with its payload type. Those that only announce an event derive
 * from MessageWithoutData and are sent with no data.
 */
using System.Collections.Generic;
using Catel.Messaging;
using CybeDex;
using CybeDex.Structs;
using DrasaVo.Messages.Data;

namespace DrasaVo.Messages
{
    /// <summary>
    /// The started, ended and failed messages each carry their own data type from
    /// DrasaVo.Messages.Data.
    /// </summary>
    public class ConnectionStartedMessage : MessageBase<ConnectionStartedMessage, ConnectionStartedData> { }

    public class ConnectionEndedMessage : MessageBase<ConnectionEndedMessage, ConnectionEndedData> { }

    public class ConnectionFailedMessage : MessageBase<ConnectionFailedMessage, ConnectionFailedData> { }

    /// <summary>
    /// Carries the new ConnectionState itself, not a data object.
    /// </summary>
    public class ConnectionStateChangedMessage : MessageBase<ConnectionStateChangedMessage, ConnectionState> { }

    /// <summary>
    /// This pair, and the disconnect pair below it, mark the start and end of an operation and
    /// carry nothing.
    /// </summary>
    public class ConnectStartedMessage : MessageWithoutData<ConnectStartedMessage> { }

    public class ConnectEndedMessage : MessageWithoutData<ConnectEndedMessage> { }

    public class DisconnectStartedMessage : MessageWithoutData<DisconnectStartedMessage> { }

    public class DisconnectEndedMessage : MessageWithoutData<DisconnectEndedMessage> { }

    /// <summary>The server the user picked.</summary>
    public class ConnectToServerRequestMessage : MessageBase<ConnectToServerRequestMessage, VpnServerInfo> { }

    /// <summary>The server a connect was started to.</summary>
    public class ConnectToServerStartedMessage : MessageBase<ConnectToServerStartedMessage, VpnServerInfo> { }

    public class SelectedServerChangedMessage : MessageBase<SelectedServerChangedMessage, VpnServerInfo> { }

    /// <summary>
    /// Carries the whole list read-only, so a receiver replaces its list instead of adding to it.
    /// </summary>
    public class ServerListUpdatedMessage : MessageBase<ServerListUpdatedMessage, IReadOnlyList<VpnServerInfo>> { }

    /// <summary>Sent with the server's FQDN as the tag, so only that server's row receives it.</summary>
    public class ServerPingedMessage : MessageBase<ServerPingedMessage, PingEventArgs> { }

    /// <summary>The region whose servers are shown expanded.</summary>
    public class ExpandedRegionChangedMessage : MessageBase<ExpandedRegionChangedMessage, string> { }

    /// <summary>
    /// Carries a SystemAlertInfo.
    /// </summary>
    public class SystemAlertChangedMessage : MessageBase<SystemAlertChangedMessage, SystemAlertInfo> { }
}
