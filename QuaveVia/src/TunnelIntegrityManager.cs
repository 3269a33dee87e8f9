using LanneDex;
using System.Net;
namespace QuaveVia
{
    /// <summary>
    /// Filters are installed under fixed provider and sublayer GUIDs, so every instance works on
    /// the same WFP objects; the static lock serializes Enable and Disable across instances for the
    /// same reason.
    /// </summary>
    class TunnelIntegrityManager : WfpLayerManager, ITunnelIntegrityManager
    {
        static readonly object _lockObject = new object();
        static readonly System.Guid _managerGuid = new System.Guid("ad369203-1ab6-4759-9469-ba2e75ebbfeb");

        // Used by all instances of the TunnelIntegrityManager
        static readonly System.Guid _providerGuid = new System.Guid("b64eb2e2-24e2-4526-9b9a-2690e3e2cbc8");
        static readonly System.Guid _sublayerGuid = new System.Guid("50d9981c-8627-40a1-b3a2-fa32d303be65");
        protected override string FeatureName { get { return "TunnelIntegrity"; } }
        protected override System.Guid ManagerGuid { get { return _managerGuid; } }
        protected override System.Guid ProviderGuid { get { return _providerGuid; } }

        protected override System.Guid SublayerGuid { get { return _sublayerGuid; } }
        protected override object LockObject { get { return _lockObject; } }

        #region Filter setup and teardown

        /// <summary>
        /// Add our filters to the Tunnel Integrity layer, blocking
        /// traffic to the IPv6 loopback address and permitting
        /// all other IPv6 destinations.
        /// </summary>
        protected override void AddFilters()
        {
            // Weight 5 outranks the weight-2 permit below, so loopback traffic (::1, prefix length
            // 128) is blocked even though the catch-all permit also matches it.
            FilterManager.AddIPv6DestinationFilter(FilterAction.Block, 5u, System.Net.IPAddress.IPv6Loopback, 128, -1);
            // A null address with prefix length 0 matches every IPv6 destination.
            FilterManager.AddIPv6DestinationFilter(FilterAction.Permit, 2u, null, 0, -1);
        }

        /// <summary>
        /// There's no additional cleanup to perform as the filters are all removed in bulk.
        /// </summary>
        protected override void Cleanup() { }

        #endregion

        #region Abstract class implementation

        /// <summary>
        /// Tunnel integrity has no precondition, so enabling is always attempted.
        /// </summary>
        protected override bool CheckEnablePossible()
        {
            return true;
        }

        protected override void OnManagerInitializationFailed()
        {
            // No actions needed for this implementation
        }

        protected override void OnEnableCalledWhileAlreadyActive()
        {
            // No actions needed for this implementation
        }

        #endregion

        #region Open API

        /// <summary>
        /// Enable tunnel integrity filtering.
        /// </summary>
        public void Enable()
        {
            // Callers outside the class reach the protected base implementation only through this
            // public wrapper.
            base.Enable();
        }

        public void Disable()
        {
            base.Disable();
        }
        #endregion
    }
}
