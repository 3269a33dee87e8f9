/*
 * Exposes the signed-in account's settings as read-only properties, so code that holds only this
 * interface cannot reassign them; AccountSettingsBag supplies the setters.
 */
using System.Collections.Generic;
using CybeDex.Classes;
using CybeDex.Enums;

namespace CybeDex.Interfaces
{
    /// <summary>
    /// The signed-in account's settings: its servers, protocols, realm and lock state.
    /// </summary>
    public interface IAccountSettingsBag
    {
        string CanonicalUserName { get; }
        string Realm { get; }
        /// <summary>
        /// The getters hand out the lists and dictionary themselves, so a caller can still change
        /// their contents even though the property cannot be reassigned.
        /// </summary>
        List<VPNServer> Servers { get; }
        List<VPNServer> ServerHubs { get; }
        List<Protocol> AccountProtocols { get; }
        bool Locked { get; }
        CustomerAction LockCustomerAction { get; }
        bool IsUsageBased { get; }
        bool IsNonrecurring { get; }
        int VPNTest { get; }
        string AccountLevelDescription { get; }
        Dictionary<string, string> URLs { get; }
        string UserID { get; }
        VpnInformationSpec VpnInformation { get; }
        bool IsNonrecurringAccountExpired { get; }
        ulong RemainingBytes { get; }
    }
}
