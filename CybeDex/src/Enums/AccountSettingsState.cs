/*
 * Whether account settings are updated, cached, absent, or in error.
 */
using System.Runtime.Serialization;

namespace CybeDex.Enums
{
	public enum AccountSettingsState
	{
		[EnumMember]
		UpdatedSettings,
		[EnumMember]
		CachedSettings,
		[EnumMember]
		NoSettings,
		[EnumMember]
		Error
	}
}
