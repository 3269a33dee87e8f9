using System;

namespace DrasaVo.Core.Interfaces
{
    /// <summary>
    /// The web links the UI opens.
    /// </summary>
    public interface IUrls
    {
        Uri HelpCenterLink { get; }

        Uri ManageGFAccountLink { get; }

        Uri ManageGNAccountLink { get; }

        Uri UpgradeAccountLink { get; }

        Uri WebsiteBlogLink { get; }

        Uri TrialSignUpLink { get; }

        Uri ForceUpdateLearnMoreLink { get; }

        Uri ViewSupportedOSVersionsLink { get; }

        Uri OpenGeneralControlPanel { get; }

        Uri PrivacyPolicy { get; }

        Uri EndUserLicenseAgreement { get; }

        /// <summary>
        /// Opens the link in the system browser; false when that failed.
        /// </summary>
        bool TryOpenLink(Uri link);
    }
}
