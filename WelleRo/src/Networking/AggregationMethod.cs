namespace WelleRo.Networking {
    /// <summary>
    /// The groups of adapters whose figures the network state monitor sums up.
    /// </summary>
    public enum AggregationMethod {
        Tunnel,
        Physical,
        All,
        /// <summary>
        /// The smaller of the tunnel and physical figures.
        /// </summary>
        PhysicallyBoundedTunnel,
        /// <summary>
        /// The figures over every monitored adapter.
        /// </summary>
        MaxAmongMonitoredInterfaces = All,
        /// <summary>
        /// The links beneath the tunnel: a change there, not the tunnel's own going down, explains
        /// a dropped connection.
        /// </summary>
        Hypothetical = Physical
    }
}
