namespace WelleRo.Networking {
    /// <summary>
    /// What an adapter is, as the network state monitor classifies it when first seen.
    /// </summary>
    public enum InterfaceType {
        RAS,
        OpenVPN,
        ThirdPartyTunnel,
        Virtual,
        Physical
    }
}
