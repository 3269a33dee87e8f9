/*
 * Follow-up actions for the customer; each Description repeats its member name, but NotApplicable
 * has none, so a Description lookup on it finds nothing.
 */
using System.ComponentModel;
using System.Runtime.Serialization;

namespace CybeDex.Enums
{
	public enum CustomerAction
	{
		[EnumMember]
		NotApplicable,
		[EnumMember]
		[Description("UpdateBilling")]
		UpdateBilling,
		[EnumMember]
		[Description("ContactSupport")]
		ContactSupport,
		[EnumMember]
		[Description("ContactSales")]
		ContactSales,
		[EnumMember]
		[Description("ConfirmationRequired")]
		ConfirmationRequired,
		[EnumMember]
		[Description("AffirmationNeeded")]
		AffirmationNeeded,
		[EnumMember]
		[Description("PayLastMonthlyFee")]
		PayLastMonthlyFee
	}
}
