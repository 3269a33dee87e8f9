using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Sentry;

namespace Log
{
    /// <summary>
    /// Static utility for enriching Sentry objects (scopes, events) with application identity.
    /// Tags are gathered once at initialization via an ordered list of provider functions.
    /// Robust to partial failures - if one provider fails, others continue.
    /// </summary>
    public static class StaticSentryTagsEnricher
    {
        /// <summary>
        /// Central list of Sentry tag keys this enricher manages.
        /// </summary>
        internal static class SentryTagKeys
        {
            /// <summary>
            /// These strings serve as dictionary keys here and as Sentry tag names.
            /// </summary>
            public const string Process = "process";
            public const string BuildNumber = "build_number";
            public const string AppVersion = "app_version";
            public const string Release = "release";
        }

        /// <summary>
        /// Ordered list of tag providers. Earlier items can be dependencies for later items.
        /// Each provider receives the current collected tags and returns a value (or null/empty to skip).
        /// </summary>
        private static readonly (string Key, Func<IReadOnlyDictionary<string, string>, string?> Provider)[] _providers =
        {
            (SentryTagKeys.Process, _ =>
                (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Name is { } name && !string.IsNullOrWhiteSpace(name) ? name : "Unknown"),
            (SentryTagKeys.BuildNumber, _ =>
                (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly())
                    .GetCustomAttributesData()
                    .FirstOrDefault(v => v.AttributeType == typeof(AssemblyMetadataAttribute) &&
                                          v.ConstructorArguments.Count >= 2 &&
                                          string.Equals(v.ConstructorArguments[0].Value?.ToString(), "BUILD_IDENTIFIER", StringComparison.Ordinal))
                    ?.ConstructorArguments[1].Value?.ToString() ?? string.Empty),
            (SentryTagKeys.AppVersion, _ =>
                (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version?.ToString(3) ?? string.Empty),
            (SentryTagKeys.Release, tags =>
            {
                // Avoid double-assembly lookups: reuse already-collected tags
                tags.TryGetValue(SentryTagKeys.AppVersion, out var version);
                // An empty version means no release. The static constructor drops the blank
                // result, and Get then returns null.
                if (string.IsNullOrWhiteSpace(version))
                    return string.Empty;

                tags.TryGetValue(SentryTagKeys.BuildNumber, out var build);
                return build is { Length: > 0 } ? version + "." + build : version;
            })
        };

        /// <summary>
        /// Immutable tags read-only dictionary gathered at static construction time.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string> _tags;

        /// <summary>
        /// Runs once, on first use of the class. Order matters: Release reads AppVersion and
        /// BuildNumber, so it must stay last. A provider that throws loses only its own key.
        /// </summary>
        static StaticSentryTagsEnricher()
        {
            // Collect tags by iterating providers in order.
            // Later providers may use earlier results via the accumulated tags dictionary.
            var collectedTags = new Dictionary<string, string>(StringComparer.Ordinal);

            foreach (var (key, provider) in _providers)
            {
                try
                {
                    var value = provider(collectedTags);
                    // Blank values are not stored, so Get returns null rather than an empty string
                    // for them.
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        collectedTags[key] = value!;
                    }
                }
                catch
                {
                    // Intentional: ignore individual provider errors.
                    // If this fails (e.g. AssemblyName unavailable), the tag is simply omitted.
                }
            }

            _tags = collectedTags;
        }

        /// <summary>
        /// Enriches an IHasTags object (scope, event, etc.) with application identity tags.
        /// Safe to call multiple times - just re-applies the same tags.
        /// </summary>
        public static void Enrich(IHasTags target)
        {
            // A null target is ignored. Repeated calls overwrite the same keys with the same
            // values.
            if (target == null)
                return;

            // Apply all tags at once using SetTags extension
            target.SetTags(_tags);
        }

        /// <summary>
        /// Gets a specific tag value by key. Returns null if key not found.
        /// </summary>
        public static string? Get(string key)
        {
            // A blank key returns null without a lookup.
            if (string.IsNullOrWhiteSpace(key))
                return null;

            _tags.TryGetValue(key, out var value);
            return value;
        }
    }
}
