namespace CybeDex.Enums
{
	/// <summary>
	/// Switches looked up through IFenlatecFeatureToggler.
	/// </summary>
	public enum Feature
	{
		PerAppVpn,
		MixPanel,
		PerApp = PerAppVpn
	}
}
