namespace WelleRo.Windows.Enums
{
    /// <summary>
    /// The indexes of GetSystemMetrics that are read here.
    /// </summary>
    public enum SystemMetric
    {
        /// <summary>
        /// Nonzero on Windows Server 2003 R2.
        /// </summary>
        SM_SERVERR2 = 89,
    }
}
