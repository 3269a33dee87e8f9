using System;
using Sentry;

namespace Log;

/// <summary>
/// Gates, filters and sends fatal-level entries to Sentry and tracks release-health sessions. Only
/// Fatal events are ever sent; lower levels become breadcrumbs at most.
/// </summary>
public static class SentryLogger
{
    private static IDisposable? _instance;
    /// <summary>
    /// Set by FilterSentryEvent whenever an event passes the filter. Reset by StartSession.
    /// CloseSessionAsNormal uses it to choose Abnormal over Exited.
    /// </summary>
    private static bool _sessionErrored;

    private static string? _sentryCacheDir;

    private static Func<bool> _isEnabledProvider = () => true;

    /// <summary>
    /// Optional: supply a callback that determines whether logging should proceed.
    /// Useful for environment ids (dev/staging/prod) or any custom enable/disable switch.
    /// If not set, logging is always enabled.
    /// </summary>
    public static void SetEnabledProvider(Func<bool> isEnabledProvider)
    {
        // A null callback restores the always-enabled default, so the gate is never null.
        _isEnabledProvider = isEnabledProvider ?? (() => true);
    }

    /// <summary>
    /// Session methods do nothing unless Init has returned a handle and the SDK reports itself
    /// enabled.
    /// </summary>
    public static bool SentryActive => _instance is not null && SentrySdk.IsEnabled;

    public static void Initialize(string? logsRootDirectory = null)
    {
        _instance = SentrySdk.Init(options =>
        {
            options.Dsn = "https://PUBLIC_KEY@sentry.example/0";
            options.SendDefaultPii = false;
            // Global mode keeps one scope shared by all threads, as suits a desktop process.
            options.IsGlobalModeEnabled = true;
            options.Environment = CurrentEnvironment;

            if (!string.IsNullOrWhiteSpace(logsRootDirectory))
            {
                try
                {
                    // Failure to create the cache folder falls through to null, so events are then
                    // not persisted to disk.
                    var dir = System.IO.Path.Combine(logsRootDirectory, "SentryCache");
                    System.IO.Directory.CreateDirectory(dir);
                    _sentryCacheDir = dir;
                }
                catch { _sentryCacheDir = null; }
            }
            options.CacheDirectoryPath = _sentryCacheDir; // null => memory/noop
            options.InitCacheFlushTimeout = TimeSpan.FromSeconds(2);

            // Needed for release health session aggregation.
            options.Release = StaticSentryTagsEnricher.Get(StaticSentryTagsEnricher.SentryTagKeys.Release);

            // Add application identifiers as default tags (also available in scope for all events)
            options.DefaultTags.Add(StaticSentryTagsEnricher.SentryTagKeys.Process, StaticSentryTagsEnricher.Get(StaticSentryTagsEnricher.SentryTagKeys.Process)!);
            // Process always has a value ("Unknown" fallback). AppVersion and BuildNumber are null
            // when they could not be collected.
            options.DefaultTags.Add(StaticSentryTagsEnricher.SentryTagKeys.AppVersion, StaticSentryTagsEnricher.Get(StaticSentryTagsEnricher.SentryTagKeys.AppVersion)!);
            options.DefaultTags.Add(StaticSentryTagsEnricher.SentryTagKeys.BuildNumber, StaticSentryTagsEnricher.Get(StaticSentryTagsEnricher.SentryTagKeys.BuildNumber)!);

            // The filter sees every event the SDK would send, not only those built in
            // CaptureToSentry.
            options.SetBeforeSend((evt, _) => FilterSentryEvent(evt));
            options.SetBeforeBreadcrumb((crumb, _) => FilterSentryBreadcrumb(crumb));

            // The SDK does not capture unhandled or unobserved exceptions itself. Crashes are
            // reported only through CloseSessionAsCrashed and Handle.
            options.DisableAppDomainUnhandledExceptionCapture();
            options.DisableUnobservedTaskExceptionCapture();
        });
    }

    private static Breadcrumb? FilterSentryBreadcrumb(Breadcrumb sentryBreadcrumb)
    {
        // Global gate: if disabled, drop breadcrumb.
        if (!_isEnabledProvider()) return null;
        return sentryBreadcrumb;
    }

    private static SentryEvent? FilterSentryEvent(SentryEvent sentryEvent)
    {
        // Global gate: if disabled, drop event.
        if (!_isEnabledProvider()) return null;

        var exception = sentryEvent.Exception;
        // CaptureToSentry stores the exception under this key, so it is still found when the event
        // carries none.
        if (exception is null &&
            sentryEvent.Extra.TryGetValue("__realException", out var rawException) &&
            rawException is Exception realException)
        {
            exception = realException;
        }

        // Known exceptions filter ignores and levels
        if (exception is KnownException knownException)
        {
            if (knownException.IgnoreSentry)
                return null;

            // A known exception below Fatal is dropped even when the event level is Fatal. For
            // example, CommunicatorInstanceIsNotConnectedException (Warn) never produces an event.
            if (knownException.LogLevel < AlertLevels.Fatal)
                return null;
        }

        // Only send fatals to Sentry
        if (sentryEvent.Level != SentryLevel.Fatal)
            return null;

        // Strip machine name from Sentry events for privacy
        sentryEvent.ServerName = null;

        // Mark session as errored since a capture-worthy event was sent
        _sessionErrored = true;

        return sentryEvent;
    }

    public static void StartSession()
    {
        if (!SentryActive) return;
        _sessionErrored = false;
        // The errored flag is cleared before the new session starts.
        SentrySdk.StartSession();
        // Flush to guarantee start is transmitted promptly
        SentrySdk.Flush();
    }

    public static void CloseSessionAsNormal()
    {
        if (!SentryActive) return;
        // Any Fatal event sent since StartSession turns a normal close into Abnormal.
        if (_sessionErrored)
            SentrySdk.EndSession(SessionEndStatus.Abnormal);
        else
            SentrySdk.EndSession(SessionEndStatus.Exited);
        SentrySdk.Flush();
    }

    public static void CloseSessionAsCrashed()
    {
        if (!SentryActive) return;
        SentrySdk.EndSession(SessionEndStatus.Crashed);
        SentrySdk.Flush();
    }

    public static string CurrentEnvironment => "Prod";

    // ---------- Mapping + Capture Helpers ----------
    public static void Handle(AlertLevels level, string message, Exception? exception)
    {
        // Global gate: if disabled, skip capture but keep local logging in caller.
        if (!_isEnabledProvider()) return;
        // Debug sends nothing, Info through Error become breadcrumbs, and only Fatal builds an
        // event. The enabled gate is checked again in the SDK filters.
        if (level <= AlertLevels.Debug) return;

        if (level <= AlertLevels.Error)
        {
            AddBreadcrumb(message, level);
            return;
        }

        // Fatal
        if (exception is KnownException kx && kx.IgnoreSentry)
        {
            // Send as breadcrumb at Fatal level; no event is generated
            AddBreadcrumb(message, AlertLevels.Fatal);
            return;
        }

        CaptureToSentry(message, exception, SentryLevel.Fatal);
    }

    private static void CaptureToSentry(string message, Exception? exception, SentryLevel level)
    {
        SentryEvent sentryEvent;

        if (exception is not null)
        {
            // Keeps the first message if the same exception is logged more than once.
            if (!exception.Data.Contains("LogMessage"))
            {
                exception.Data["LogMessage"] = message;
            }
            sentryEvent = new SentryEvent(exception)
            {
                Level = level,
                Message = message ?? exception.Message
            };
            // Non-destructive copy; does not overwrite underlying Exception.Data on the instance
            sentryEvent.SetExtra("__realException", exception!);
        }
        else
        {
            // Create a generic ApplicationException so we can set mechanism details
            var syntheticEx = new ApplicationException(message);
            // Marked handled so the synthetic exception is not reported as a crash.
            syntheticEx.SetSentryMechanism("generic", handled: true);
            sentryEvent = new SentryEvent(syntheticEx)
            {
                Level = level,
                Message = message
            };
        }

        SentrySdk.CaptureEvent(sentryEvent);
        // Flushes after every capture, so each Fatal call waits for the send queue to drain.
        SentrySdk.Flush();
    }

    public static void AddBreadcrumb(string message, AlertLevels level)
    {
        // Global gate: if disabled, skip breadcrumb.
        if (!_isEnabledProvider()) return;

        SentrySdk.AddBreadcrumb(message, null, null, null, MapBreadcrumbLevel(level));
    }

    /// <summary>
    /// Levels outside the enum map to Info.
    /// </summary>
    private static BreadcrumbLevel MapBreadcrumbLevel(AlertLevels level)
    {
        return level switch
        {
            AlertLevels.Debug => BreadcrumbLevel.Debug,
            AlertLevels.Info => BreadcrumbLevel.Info,
            AlertLevels.Warn => BreadcrumbLevel.Warning,
            AlertLevels.Error => BreadcrumbLevel.Error,
            AlertLevels.Fatal => BreadcrumbLevel.Fatal,
            _ => BreadcrumbLevel.Info
        };
    }

    /// <summary>
    /// Flushes before disposal. Dispose errors are swallowed and SentryActive is false afterwards.
    /// </summary>
    public static void Shutdown()
    {
        SentrySdk.Flush();
        try { _instance?.Dispose(); } catch { }
        _instance = null;
    }
}
