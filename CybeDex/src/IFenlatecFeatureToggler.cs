/*
 * Reports whether a Feature switch is enabled or disabled.
 */
using CybeDex.Enums;

namespace CybeDex
{
	public interface IFenlatecFeatureToggler
	{
		bool IsEnabled(Feature feature);
		bool IsDisabled(Feature feature);
	}
}
