namespace WelleRo.Utilities
{
    using System;
    using System.Linq;

    /// <summary>
    /// Class containing extension method(s) for the <see cref="Uri"/> type.
    /// </summary>
    public static class UriExtensions
    {
        /// <summary>
        /// Change the rightmost parts of the hostname with the given hostname.
        /// </summary>
        /// <param name="originalUri">The original URI.</param>
        /// <param name="overridenHostname">The overriden hostname. Must not be null and return valid result if <see cref="Uri.CheckHostName(string)" /> is performed on it.</param>
        /// <param name="skipLeftParts">The number of left parts of the hostname that must be skipped and must not be replaced by the given hostname field.</param>
        /// <returns>A new instance of URI with changed hostname.</returns>
        public static Uri ChangeHostnameRightParts(this Uri originalUri, string overridenHostname, int skipLeftParts = 0)
        {
            // Relative URIs have no host, so only absolute ones are accepted.
            if (originalUri?.IsAbsoluteUri != true)
            {
                throw new ArgumentException("Target object must be only non-null, absolute URIs", nameof(originalUri));
            }

            // Only DNS names pass this check. IP addresses, empty strings and null are all
            // rejected.
            if (Uri.CheckHostName(overridenHostname) != UriHostNameType.Dns)
            {
                throw new ArgumentException("The specified host name string must be only non-null, not empty, and be valid DNS name.", nameof(overridenHostname));
            }

            // The original host is split into labels, so that the leading ones can be kept.
            var splittedString = originalUri.DnsSafeHost.Split('.');
            // Example: "a.b.old.com" with skipLeftParts 1 and "new.net" gives "a.new.net". A count
            // of 0 or less keeps no labels, and a count above the label total keeps the whole
            // host.
            var skippedParts = string.Join(".", splittedString.Take(skipLeftParts));
            var newHostname = string.IsNullOrEmpty(skippedParts) ? overridenHostname : skippedParts + "." + overridenHostname;

            // UriBuilder keeps the scheme, port, path, query and fragment, and changes only the
            // host.
            return new UriBuilder(originalUri) { Host = newHostname }.Uri;
        }
    }
}
