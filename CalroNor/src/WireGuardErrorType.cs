/*
 * Defines the integer result codes reported for WireGuard tunnel and service operations, shaped
 * for data contract serialization. Members marked EnumMember form the contract: -1 for an unknown
 * error, 0 for success, and 10000 through 10030 for specific failures. The unmarked members in the
 * middle add no new numbers; each is another name for an existing code and compares equal to it.
 */
using System;
using System.Runtime.Serialization;

namespace CalroNor
{
    [Serializable]
    [DataContract]
    public enum WireGuardErrorType
    {
        /// <summary>
        /// This is the only negative code, so it lies outside both zero and the 10000 range.
        /// </summary>
        [DataMember, EnumMember] UnknownError = -1,

        /// <summary>
        /// Zero is the enum's default, so an unset field or default(WireGuardErrorType) reads as
        /// Success rather than as an error.
        /// </summary>
        [DataMember, EnumMember] Success = 0,

        /// <summary>
        /// Specific codes start at 10000 and rise by one, with no gaps, up to 10030.
        /// </summary>
        [DataMember, EnumMember] ServiceAlreadyExistsAndRunning = 10000,
        [DataMember, EnumMember] ConfigFileNotExist = 10001,
        [DataMember, EnumMember] SCManagerNotReachable = 10002,
        [DataMember, EnumMember] ServiceNotReachable = 10003,
        [DataMember, EnumMember] FailedToCreateService = 10004,
        [DataMember, EnumMember] FailedToModifyService = 10005,
        [DataMember, EnumMember] FailedToStartService = 10006,
        [DataMember, EnumMember] FailedToDeleteService = 10007,
        [DataMember, EnumMember] TunnelLibraryNotFound = 10008,
        [DataMember, EnumMember] FailedToProcessConfiguration = 10009,
        [DataMember, EnumMember] WintunDriverNotInstalled = 10010,
        [DataMember, EnumMember] ConnectionIdIsNull = 10011,
        [DataMember, EnumMember] BinaryFileIsBusy = 10012,
        [DataMember, EnumMember] AuthenticationFailed = 10013,
        /// <summary>
        ///  Connection was cancelled
        /// </summary>
        [DataMember, EnumMember] ConnectionWasCancelled = 10014,

        [DataMember, EnumMember] WireGuardNTDriverMissing = 10015,

        /// <summary>
        /// Other names the client and the connector use for the codes above; they carry no
        /// EnumMember, so the contract keeps the names above.
        /// </summary>
        SuccessfullyConnected = ServiceAlreadyExistsAndRunning,
        /// <summary>
        /// Because the other names share values, a switch cannot hold both an alias and its target
        /// as case labels. For example, WireGuardMissingTunnelDll and CanNotFindWireGuardService
        /// are both 10008, and the compiler rejects the duplicate.
        /// </summary>
        WireGuardInvalidConfig = ConfigFileNotExist,
        WireGuardSetConfigurationFailed = FailedToModifyService,
        WireGuardServiceNotStarted = FailedToStartService,
        WireGuardMissingTunnelDll = TunnelLibraryNotFound,
        CanNotFindWireGuardService = TunnelLibraryNotFound,
        ConfigProcessingFailed = FailedToProcessConfiguration,
        MissingWintun = WintunDriverNotInstalled,
        WintunNotInstalled = WintunDriverNotInstalled,
        Forbidden = AuthenticationFailed,
        AuthFailedWireGuard = AuthenticationFailed,
        WireGuardMissingWireGuardNT = WireGuardNTDriverMissing,
        WireGuardNTMissing = WireGuardNTDriverMissing,

        /// <summary>
        /// Numbering resumes at 10016, right after WireGuardNTDriverMissing at 10015. Placing the
        /// aliases between them therefore shifts no value.
        /// </summary>
        [DataMember, EnumMember] WinHttpRequestFailure = 10016,
        [DataMember, EnumMember] WinHttpBadResponse = 10017,
        [DataMember, EnumMember] RequestTimedOut = 10018,
        [DataMember, EnumMember] CreateWireGuardTunnelFailure = 10019,
        [DataMember, EnumMember] CreateWireGuardTunnelConfigFailure = 10020,
        [DataMember, EnumMember] CreateEventHandleFailure = 10021,
        [DataMember, EnumMember] WireGuardEndpointFailure = 10022,
        [DataMember, EnumMember] CreateProcessFailure = 10023,
        [DataMember, EnumMember] GeneratePrivateKeyFailure = 10024,
        [DataMember, EnumMember] ActiveTunnelNameNotSet = 10025,
        [DataMember, EnumMember] WireGuardCreateAdapterFailed = 10026,
        [DataMember, EnumMember] WireGuardConfigHandlingFailed = 10027,
        [DataMember, EnumMember] WinTunInstallation = 10028,
        [DataMember, EnumMember] WireGuardLaunchFailed = 10029,
        [DataMember, EnumMember] WireGuardNetworkSetupFailed = 10030
    }
}
