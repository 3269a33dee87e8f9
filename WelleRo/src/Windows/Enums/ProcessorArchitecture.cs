namespace WelleRo.Windows.Enums
{
    /// <summary>
    /// The processor architecture reported by the system information.
    /// </summary>
    public enum ProcessorArchitecture : ushort
    {
        /// <summary>
        /// The values match the Win32 processor architecture codes, and ushort matches the native
        /// WORD field.
        /// </summary>
        PROCESSOR_ARCHITECTURE_INTEL = 0,
        PROCESSOR_ARCHITECTURE_IA64 = 6,
        PROCESSOR_ARCHITECTURE_AMD64 = 9,
        PROCESSOR_ARCHITECTURE_UNKNOWN = 0xFFFF
    }
}
