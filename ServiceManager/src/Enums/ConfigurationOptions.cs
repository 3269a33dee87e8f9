namespace ServiceManager.Enums
{
    /// <summary>
    /// A collection of enumeration values that provide special configuration indicators when calling win32 files
    /// <see cref="Classes.NativeMethods" />
    /// </summary>
    public enum ConfigurationOptions
    {
        /// <summary>
        /// Specifies no change
        /// </summary>
        ServiceNoChange = -1,

        /// <summary>
        /// Used for querying the service
        /// </summary>
        QueryService = 0x00000001,
    }
}
