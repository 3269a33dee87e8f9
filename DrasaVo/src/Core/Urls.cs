/*
 * Builds the application's fixed set of external links once, at construction, from the localized
 * Url resource strings, and opens links in the system browser. Only the trial sign-up link goes
 * through placeholder substitution; the others are parsed as they stand. Each link property has a
 * private setter and is assigned only in SetupInitialUrls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using WelleRo.TeltaLix;
using WelleRo.Utilities;
using Log;
using DrasaVo.Core.Interfaces;
using DrasaVo.Localization.Urls;

namespace DrasaVo.Core
{
    internal class Urls : IUrls
    {
        /// <summary>
        /// The key map is filled before SetupInitialUrls runs, because FormatKeys reads it.
        /// </summary>
        public Urls()
        {
            IInformation info = this.Resolve<IInformation>();
            // Keys are stored without braces, and FormatKeys adds them. Each value is a delegate,
            // so the version string is read when a URL is formatted, not when the map is built.
            _keyMap = new Dictionary<string, Func<string>>()
            {
                { "app_ver_rm", () => info.ApplicationVersionWithReleaseMode }
            };
            SetupInitialUrls();
        }

        public Uri HelpCenterLink { get; private set; }
        public Uri ManageGFAccountLink { get; private set; }
        public Uri ManageGNAccountLink { get; private set; }
        public Uri UpgradeAccountLink { get; private set; }
        public Uri WebsiteBlogLink { get; private set; }
        public Uri TrialSignUpLink { get; private set; }
        public Uri ForceUpdateLearnMoreLink { get; private set; }
        public Uri ViewSupportedOSVersionsLink { get; private set; }
        public Uri OpenGeneralControlPanel { get; private set; }
        public Uri PrivacyPolicy { get; private set; }
        public Uri EndUserLicenseAgreement { get; private set; }

        /// <summary>
        /// Attempts to open an external link using the system browser.
        /// </summary>
        /// <param name="link">The link to open in the browser.</param>
        /// <returns>A boolean indicating success.</returns>
        public bool TryOpenLink(Uri link)
        {
            // Process.Start with a URL string hands it to the shell's default handler. Any
            // failure, including a null link, is logged when a logger is registered and reported
            // as false rather than thrown.
            try
            {
                Process.Start(link.ToString());
                return true;
            }
            catch (Exception e)
            {
                this.ResolveOrDefault<ILogger>()?.Log(AlertLevels.Warn, $"Error while trying to open link {link}: {e}");
                return false;
            }
        }

        /// <summary>
        ///     Given a string with keys in double braces,
        ///     replaces them with their actual values.
        ///     Currently only replaces the following:
        ///     {{app_ver_rm}} > {Application version with release mode}
        /// </summary>
        /// <param name="url">Url String to be transformed.</param>
        /// <returns>URI version of url, with all keys replaced</returns>
        private Uri FormatKeys(string url)
        {
            // A null string is rejected with ArgumentException before any substitution.
            if (url == null)
            {
                throw new ArgumentException("URLs must not be null", nameof(url));
            }

            var returnString = url;
            // Replace swaps every occurrence of a token, and a key absent from the string leaves
            // it unchanged. For example, text ending in "v={{app_ver_rm}}" ends in "v=" followed
            // by ApplicationVersionWithReleaseMode. Braced names not in the map stay literal in
            // the resulting Uri.
            foreach (var key in _keyMap)
            {
                var token = "{{" + key.Key + "}}";
                if (returnString.Contains(token))
                {
                    returnString = returnString.Replace(token, key.Value());
                }
            }
            return new Uri(returnString);
        }

        private void SetupInitialUrls()
        {
            // new Uri throws UriFormatException for a malformed or relative string, and that
            // exception leaves the constructor, so Urls cannot be built from such a resource.
            HelpCenterLink = new Uri(Url.HelpCenter);
            ManageGFAccountLink = new Uri(Url.TeltaLixControlPanel);
            ManageGNAccountLink = new Uri(Url.GigaNewsControlPanel);
            UpgradeAccountLink = new Uri(Url.UpgradeAccount);
            WebsiteBlogLink = new Uri(Url.Blog);
            ForceUpdateLearnMoreLink = new Uri(Url.ForceUpdateLearnMore);
            ViewSupportedOSVersionsLink = new Uri(Url.ViewSupportedVersions);
            OpenGeneralControlPanel = new Uri(Url.GeneralControlPanel);
            TrialSignUpLink = FormatKeys(Url.TrialSignUpLink);
            PrivacyPolicy = new Uri(Url.PrivacyPolicy);
            EndUserLicenseAgreement = new Uri(Url.EndUserLicenseAgreement);
        }

        /// <summary>
        /// Readonly and set once in the constructor; the map holds the only placeholder,
        /// app_ver_rm.
        /// </summary>
        private readonly IDictionary<string, Func<string>> _keyMap;
    }
}
