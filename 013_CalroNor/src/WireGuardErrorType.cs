using System;
using System.Runtime.Serialization;

namespace CalroNor
{
    /// <summary>
    /// Serialized to the desktop client, so every numeric value is part of the contract;
    /// renumbering or reusing a value would misread codes sent by an older service.
    /// </summary>
    [Serializable]
    [DataContract]
    public enum WireGuardErrorType
    {
        /// <summary>
        /// Negative so it can never collide with Success or the 10000 range.
        /// </summary>
        [DataMember, EnumMember] UnknownError = -1,

        [DataMember, EnumMember] Success = 0,

        /// <summary>
        /// Failure codes start at 10000, apart from the generic -1 and the zero success code.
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

        [DataMember, EnumMember] WireGuardNTDriverMissing = 10015
    }
}
