namespace WelleRo.Windows.Enums
{
    /// <summary>
    /// The product type reported by the operating system version information.
    /// </summary>
    public enum ProductType : byte
    {
        /// <summary>
        /// The operating system is a domain controller.
        /// </summary>
        VER_NT_DOMAIN_CONTROLLER = 0x0000002,
        /// <summary>
        /// The operating system is a server.
        /// </summary>
        VER_NT_SERVER = 0x0000003,
        /// <summary>
        /// The operating system is a workstation.
        /// </summary>
        VER_NT_WORKSTATION = 0x0000001,
    }
}
