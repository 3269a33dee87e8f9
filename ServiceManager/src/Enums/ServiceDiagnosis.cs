namespace ServiceManager.Enums {
    /// <summary>
    /// Describes the result of the diagnostic tool on a Windows Service
    /// </summary>
    public enum ServiceDiagnosis {
        /// <summary>
        ///  Service status is ok
        /// </summary>
        NoIssueFound,

        /// <summary>
        /// Service is in a pending state
        /// </summary>
        ServicePending,
        
        /// <summary>
        /// Service is paused
        /// </summary>
        ServicePaused,
        
        /// <summary>
        /// Service is stopped
        /// </summary>
        ServiceStopped,

        /// <summary>
        /// Service is not installed
        /// </summary>
        ServiceNotInstalled
    }
}
