using Catel.Messaging;

namespace DrasaVo.Messages
{
    /// <summary>The SSID to trust.</summary>
    public class AddTrustedNetworkMessage : MessageBase<AddTrustedNetworkMessage, string> { }

    /// <summary>The SSID to trust no more.</summary>
    public class RemoveTrustedNetworkMessage : MessageBase<RemoveTrustedNetworkMessage, string> { }

    public class TrustedNetworkAddedMessage : MessageBase<TrustedNetworkAddedMessage, string> { }

    public class TrustedNetworkAddFailedMessage : MessageBase<TrustedNetworkAddFailedMessage, string> { }

    public class TrustedNetworkRemovedMessage : MessageBase<TrustedNetworkRemovedMessage, string> { }

    public class TrustedNetworkRemoveFailedMessage : MessageBase<TrustedNetworkRemoveFailedMessage, string> { }

    /// <summary>The lists are read from the Wi-Fi protection service.</summary>
    public class AvailableNetworksChangedMessage : MessageBase<AvailableNetworksChangedMessage, object> { }

    /// <summary>The lists are read from the Wi-Fi protection service.</summary>
    public class TrustedNetworksChangedMessage : MessageBase<TrustedNetworksChangedMessage, object> { }
}
