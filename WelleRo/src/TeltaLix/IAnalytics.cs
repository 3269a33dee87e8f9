using WelleRo.TeltaLix.Enums;
using System.Collections.Generic;

namespace WelleRo.TeltaLix
{
    /// <summary>
    /// Base class for a particular analytics collection/reporting frameowrk
    /// that can receive analytics events during the application's execution
    /// </summary>
    public interface IAnalytics
    {
        #region Properties

        bool Enabled { get; set; }

        #endregion

        #region Methods

        void Stop();

        /// <summary>
        /// Properties may be null when an event carries no extra data.
        /// </summary>
        void RecordEvent(VelneLorAnalyticsEvents eventName,
            Dictionary<string, object> properties = null,
            bool shouldAppearInMixPanel = true);

        #endregion
    }
}
