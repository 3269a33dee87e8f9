namespace ServiceManager.Enums
{
    /// <summary>
    /// Values are Win32 error codes compared against GetLastWin32Error results.
    /// </summary>
    public enum ServiceConfigurationErrors
    {
        /// <summary>
        /// The operation completed successfully.
        /// </summary>
        Success = 0,

        /// <summary>
        /// The data area passed to a system call is too small. Used when querying the service.
        /// </summary>
        InsufficientBuffer = 122
    }
}
