/*
 * Carries the signed-in account's settings as one serializable object that implements
 * IAccountSettingsBag, which exposes the same properties read-only. All properties are plain
 * get/set auto-properties with no checks, so the bag holds whatever was last assigned, nulls
 * included.
 */
using System;
using System.Collections.Generic;
using CybeDex.Classes;
using CybeDex.Enums;
using CybeDex.Interfaces;

namespace CybeDex
{
	/// <summary>
	/// The signed-in account's settings as the service keeps them and sends them to the client.
	/// </summary>
	[Serializable]
	public class AccountSettingsBag : IAccountSettingsBag
	{
		public string CanonicalUserName { get; set; }
		public string Realm { get; set; }
		/// <summary>
		/// Serializable covers the auto-property backing fields, so VPNServer and every other
		/// property type here must be serializable as well, or serializing the bag fails.
		/// </summary>
		public List<VPNServer> Servers { get; set; }
		public List<VPNServer> ServerHubs { get; set; }
		public List<Protocol> AccountProtocols { get; set; }
		public bool Locked { get; set; }
		public CustomerAction LockCustomerAction { get; set; }
		public bool IsUsageBased { get; set; }
		public bool IsNonrecurring { get; set; }
		public int VPNTest { get; set; }
		public string AccountLevelDescription { get; set; }
		public Dictionary<string, string> URLs { get; set; }
		public string UserID { get; set; }
		public VpnInformationSpec VpnInformation { get; set; }
		public bool IsNonrecurringAccountExpired { get; set; }
		public ulong RemainingBytes { get; set; }
	}
}
