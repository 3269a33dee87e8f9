using System.Configuration;
using CybeDex;
using CybeDex.Enums;

namespace QuaveVia.Classes
{
    /// <summary>
    /// Every feature is on unless the program's .exe.config turns it off under appSettings, by
    /// "Feature" plus its name (e.g. FeaturePerAppVpn = false).
    /// </summary>
    public class FenlatecFeatureToggler : IFenlatecFeatureToggler
    {
        public bool IsEnabled(Feature feature)
        {
            return !bool.TryParse(ConfigurationManager.AppSettings["Feature" + feature], out var enabled) || enabled;
        }

        public bool IsDisabled(Feature feature)
        {
            return !IsEnabled(feature);
        }
    }
}
