namespace WelleRo.Windows.Enums
{
    /// <summary>
    /// The processor platform the operating system runs on.
    /// </summary>
    public enum Platform
    {
        /// <summary>
        /// These values are this library's own and are not the Win32 architecture codes.
        /// </summary>
        X86 = 0,
        X64 = 1,
        IA64 = 2,
        Unknown = 3,
    }
}
