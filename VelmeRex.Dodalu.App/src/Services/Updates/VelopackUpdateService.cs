/*
 * Wraps a Velopack UpdateManager to check a configurable feed, download a release, and apply it
 * either at once with a restart or deferred until the app exits. GetManager builds the manager
 * from the feed and channel settings and reuses it until either setting changes. A check stores
 * the remote result in _lastChecked, so a later download or apply reuses it when the versions
 * match and asks the feed again when they don't. Deferral is kept both in memory as _deferred and
 * on disk as the DeferUpdateUntilExit setting, which the exit path reads and clears.
 */
using System.Reflection;
using VelmeRex.Dodalu.App.Models;
using Velopack;
using Velopack.Locators;
using Velopack.Sources;

namespace VelmeRex.Dodalu.App.Services.Updates;

public sealed class VelopackUpdateService : IAppUpdateService
{
    /// <summary>Default update feed (HTTPS + RELEASES).</summary>
    public const string DefaultReleasesUrl = "https://updates-feed.example/feed/";

    /// <summary>
    /// Guards _lastChecked and _deferred, which are read and replaced from async continuations and
    /// from the exit path.
    /// </summary>
    private readonly object _gate = new();
    private readonly AppOptionsService _appOptions;
    /// <summary>
    /// Remote result of the latest check or download; null when the last check found nothing newer
    /// or the app isn't installed through Velopack.
    /// </summary>
    private UpdateInfo? _lastChecked;
    private UpdateInfo? _deferred;
    private UpdateManager? _manager;
    /// <summary>
    /// Feed and channel that the cached _manager was built for, in the form "feed|channel".
    /// </summary>
    private string? _managerFeedKey;
    private DateTimeOffset? _lastCheckUtc;
    private string? _lastCheckStatus;

    public VelopackUpdateService(AppOptionsService appOptions)
    {
        _appOptions = appOptions;
    }

    public bool IsPackagedInstall
    {
        get
        {
            // Snap builds count as packaged without consulting Velopack at all.
            if (IsSnapInstall)
                return true;
            try
            {
                // Any failure while building or querying the manager is reported as not packaged.
                return GetManager().IsInstalled;
            }
            catch
            {
                return false;
            }
        }
    }

    public static bool IsSnapInstall =>
        !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("SNAP"));

    public bool HasDeferredUpdate
    {
        get
        {
            try
            {
                // A staged package counts only while the user's defer setting is on.
                if (!_appOptions.Current.DeferUpdateUntilExit)
                    return false;

                lock (_gate)
                {
                    if (_deferred is not null)
                        return true;
                }

                // Native download path: Velopack stages UpdatePendingRestart instead of _deferred.
                return GetManager().UpdatePendingRestart is not null;
            }
            catch
            {
                // When the manager can't be used, only the in-memory deferral can answer.
                lock (_gate)
                {
                    return _appOptions.Current.DeferUpdateUntilExit && _deferred is not null;
                }
            }
        }
    }

    public string CurrentVersion
    {
        get
        {
            try
            {
                var packaged = GetManager().CurrentVersion;
                if (packaged is not null)
                    return packaged.ToString();
            }
            catch
            {
                // Fall back to assembly informational version.
            }

            // Fallback order: informational version, then assembly version, then the literal
            // "unknown".
            return Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                ?? Assembly.GetExecutingAssembly().GetName().Version?.ToString()
                ?? "unknown";
        }
    }

    public string UpdateFeedDisplay => ResolveFeedLocation(_appOptions.Current);

    public string UpdateChannelDisplay
    {
        get
        {
            // Explicit Advanced-settings override wins; otherwise use the channel
            // embedded in the package, and a per-platform constant when none is embedded.
            var explicitChannel = ResolveExplicitChannelOverride(
                _appOptions.Current.UpdateChannel,
                _appOptions.Current.UpdateChannelUserSet);
            if (explicitChannel is not null)
                return explicitChannel;

            try
            {
                var embedded = VelopackLocator.Current?.Channel;
                if (!string.IsNullOrWhiteSpace(embedded))
                    return embedded!;
            }
            catch
            {
                // Fall through to the per-platform default below.
            }

            // Example: with no override and no embedded channel, Linux gives "linux-stable" while
            // every other OS gets "win-stable".
            return OperatingSystem.IsLinux() ? "linux-stable" : "win-stable";
        }
    }

    public DateTimeOffset? LastCheckUtc => _lastCheckUtc ?? _appOptions.Current.LastUpdateCheckUtc;

    public string? LastCheckStatus => _lastCheckStatus;

    /// <summary>
    /// Unknown install locations and errors count as writable, so elevation is only flagged when
    /// the write probe actually failed.
    /// </summary>
    public bool CanApplyWithoutElevation
    {
        get
        {
            try
            {
                var rootAppDir = VelopackLocator.Current?.RootAppDir;
                if (string.IsNullOrWhiteSpace(rootAppDir))
                    return true;

                return IsPathWritable(rootAppDir);
            }
            catch
            {
                return true;
            }
        }
    }

    public async Task<AppUpdateCheckResult> CheckForUpdateAsync(CancellationToken cancellationToken = default)
    {
        // Settings must be loaded first because the persistence steps below read and save
        // _appOptions.Current.
        await _appOptions.EnsureLoadedAsync();

        var checkedUtc = DateTimeOffset.UtcNow;
        // Set before anything can throw, so LastCheckUtc moves forward even for failed checks.
        _lastCheckUtc = checkedUtc;

        try
        {
            if (IsSnapInstall)
            {
                lock (_gate)
                {
                    _lastChecked = null;
                }

                return await PersistCheckAsync(checkedUtc, null, "Snap install — updates via snap refresh (not Velopack).");
            }

            var manager = GetManager();
            if (!manager.IsInstalled)
            {
                lock (_gate)
                {
                    _lastChecked = null;
                }

                return await PersistCheckAsync(checkedUtc, null, "Not a Velopack install - updates only apply to Setup-installed builds.");
            }

            var remote = await manager.CheckForUpdatesAsync().ConfigureAwait(false);

            lock (_gate)
            {
                // Stored even when null, so the download methods can't reuse an older offer.
                _lastChecked = remote;
            }

            if (remote is null)
                return await PersistCheckAsync(checkedUtc, null, $"Up to date ({CurrentVersion}).");

            var info = ToInfo(remote);
            return await PersistCheckAsync(checkedUtc, info, $"Update available: {info.Version}.");
        }
        catch (Exception ex)
        {
            // A failure still saves the check time but returns no update, so callers get the
            // message instead of an exception.
            var status = "Update check failed: " + ex.Message;
            _lastCheckStatus = status;
            await PersistLastCheckUtcAsync(checkedUtc);
            await DodaluLog.ErrorAsync("Could not check for Dodalu updates", ex);
            return new AppUpdateCheckResult(null, checkedUtc, status);
        }
    }

    /// <summary>
    /// Downloads the package through Velopack's <c>DownloadUpdatesAsync</c>; next app exit
    /// applies it via <c>WaitExitThenApplyUpdates</c>.
    /// </summary>
    public async Task DownloadAndDeferUntilExitAsync(
        AppUpdateInfo update,
        IProgress<int>? downloadProgress = null,
        CancellationToken cancellationToken = default)
    {
        var manager = GetManager();
        if (!manager.IsInstalled)
            throw new InvalidOperationException("Not a Velopack install.");

        UpdateInfo? remote;
        lock (_gate)
        {
            remote = _lastChecked;
        }

        // Reuses the cached check when it targets the requested version; otherwise asks the feed
        // again, for example when the UI offers 2.1.0 but the cache holds 2.0.5.
        if (remote is null || !VersionsMatch(remote.TargetFullRelease.Version?.ToString(), update.Version))
            remote = await manager.CheckForUpdatesAsync().ConfigureAwait(false);

        // A second mismatch means the feed no longer offers that version, so the download is
        // refused rather than fetching a different one.
        if (remote is null || !VersionsMatch(remote.TargetFullRelease.Version?.ToString(), update.Version))
            throw new InvalidOperationException($"Could not download update {update.Version} - it is no longer available from the feed.");

        await manager.DownloadUpdatesAsync(remote, percent => downloadProgress?.Report(percent), cancellationToken)
            .ConfigureAwait(false);

        lock (_gate)
        {
            // Set only after the download succeeds, so a cancelled or failed download leaves no
            // deferral behind.
            _deferred = remote;
            _lastChecked = remote;
        }

        var settings = _appOptions.Current;
        // The saved flag is what the exit path checks, so the deferral outlives a restart even
        // though _deferred does not.
        settings.DeferUpdateUntilExit = true;
        await _appOptions.SaveAsync(settings);

        var pendingRestart = manager.UpdatePendingRestart;
        await DodaluLog.InfoAsync(
            "Deferred Dodalu update downloaded; will apply on last instance exit",
            new Dictionary<string, string>
            {
                ["version"] = update.Version,
                ["pendingRestart"] = pendingRestart?.Version?.ToString() ?? "<null>",
                ["needsElevation"] = (!CanApplyWithoutElevation).ToString()
            });
    }

    /// <summary>
    /// Called when the last instance exits. If deferral is on and a release is known, it hands that
    /// release to Velopack to apply after exit and then ends the process; otherwise it returns
    /// false.
    /// </summary>
    public bool TryApplyDeferredOnLastInstanceExit()
    {
        try
        {
            var manager = GetManager();
            if (!manager.IsInstalled)
                return false;
            if (!_appOptions.Current.DeferUpdateUntilExit)
                return false;

            UpdateInfo? memoryDeferred;
            lock (_gate)
            {
                memoryDeferred = _deferred;
            }

            // The in-memory release wins; after a restart, only Velopack's staged package can
            // supply the target.
            var target = memoryDeferred?.TargetFullRelease
                ?? manager.UpdatePendingRestart;

            // Defer flag is set but no package on disk to apply - clear the flag so we don't
            // nag the user on every launch and walk the normal startup path.
            if (target is null)
            {
                ClearDeferFlagBlocking();
                DodaluLog.InfoAsync("Defer-on-exit was set but no downloaded package is pending");
                return false;
            }

            DodaluLog.InfoAsync(
                "Applying deferred Dodalu update on exit",
                new Dictionary<string, string>
                {
                    ["version"] = target.Version?.ToString(),
                    ["needsElevation"] = (!CanApplyWithoutElevation).ToString()
                });

            // Clear the flag before the apply kicks off the helper, so that if the exit does
            // not go through, later launches don't keep trying to apply the same update.
            ClearDeferFlagBlocking();

            manager.WaitExitThenApplyUpdates(
                target,
                silent: false,
                restart: true,  // restart the app after the install completes
                restartArgs: null);

            // Ends the process here so the waiting updater can replace the app's files.
            Environment.Exit(0);
            return true;
        }
        catch (Exception ex)
        {
            // Whatever failed, the user's intent ("apply on exit") is now indeterminate;
            // clear the flag so subsequent launches don't keep trying.
            ClearDeferFlagBlocking();
            DodaluLog.ErrorAsync("Could not apply deferred Dodalu update", ex);
            return false;
        }
    }

    /// <summary>
    /// Downloads the matching release and applies it at once with a restart, after dropping any
    /// deferral so the exit path won't also try to apply.
    /// </summary>
    public async Task ApplyAndRestartAsync(
        AppUpdateInfo update,
        IProgress<int>? downloadProgress = null,
        IProgress<string>? phase = null,
        CancellationToken cancellationToken = default)
    {
        var manager = GetManager();
        if (!manager.IsInstalled)
            throw new InvalidOperationException("Not a Velopack install.");

        UpdateInfo? remote;
        lock (_gate)
        {
            remote = _lastChecked;
        }

        if (remote is null || !VersionsMatch(remote.TargetFullRelease.Version?.ToString(), update.Version))
            remote = await manager.CheckForUpdatesAsync().ConfigureAwait(false);

        if (remote is null || !VersionsMatch(remote.TargetFullRelease.Version?.ToString(), update.Version))
            throw new InvalidOperationException($"Could not download update {update.Version} - it is no longer available from the feed.");

        // Cleared before downloading, so a failed download leaves the app in the normal,
        // non-deferred state.
        await ClearDeferFlagAsync().ConfigureAwait(false);

        phase?.Report($"Downloading Dodalu {update.Version}…");
        await manager.DownloadUpdatesAsync(remote, percent => downloadProgress?.Report(percent), cancellationToken)
            .ConfigureAwait(false);

        // The text warns about a password prompt only when the writability probe failed.
        phase?.Report(CanApplyWithoutElevation
            ? "Applying update and restarting…"
            : "Applying update (approve the password prompt if shown)…");

        manager.ApplyUpdatesAndRestart(remote.TargetFullRelease);
    }

    private async Task ClearDeferFlagAsync()
    {
        ClearDeferFlagBlocking();
        await Task.CompletedTask.ConfigureAwait(false);
    }

    private void ClearDeferFlagBlocking()
    {
        try
        {
            // Blocks on the async options calls so the method can run from the synchronous exit
            // path.
            _appOptions.EnsureLoadedAsync().GetAwaiter().GetResult();
            var settings = _appOptions.Current;
            if (settings.DeferUpdateUntilExit)
            {
                settings.DeferUpdateUntilExit = false;
                _appOptions.SaveAsync(settings).GetAwaiter().GetResult();
            }
        }
        catch
        {
            // Non-fatal.
        }

        // The in-memory deferral is cleared even when saving the setting failed.
        lock (_gate)
        {
            _deferred = null;
        }
    }

    /// <summary>
    /// Example: a setting of "  D:\feeds  " gives "D:\feeds", and a blank setting gives
    /// DefaultReleasesUrl.
    /// </summary>
    public static string ResolveFeedLocation(AppSettings settings)
    {
        if (!string.IsNullOrWhiteSpace(settings.UpdateFeedUrl))
            return settings.UpdateFeedUrl.Trim();

        return DefaultReleasesUrl;
    }

    /// <summary>
    /// Versions match on case-insensitive text, or else by System.Version value. "01.2.0" matches
    /// "1.2.0", but "1.2" and "1.2.0" stay unequal because Version stores a missing build as -1.
    /// "1.2.0-beta" doesn't parse, so it only matches as text.
    /// </summary>
    private static bool VersionsMatch(string? left, string? right)
    {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
            return false;

        if (string.Equals(left, right, StringComparison.OrdinalIgnoreCase))
            return true;

        return Version.TryParse(left, out var a)
            && Version.TryParse(right, out var b)
            && a == b;
    }

    private async Task<AppUpdateCheckResult> PersistCheckAsync(DateTimeOffset checkedUtc, AppUpdateInfo? update, string status)
    {
        _lastCheckStatus = status;
        await PersistLastCheckUtcAsync(checkedUtc);
        return new AppUpdateCheckResult(update, checkedUtc, status);
    }

    private async Task PersistLastCheckUtcAsync(DateTimeOffset checkedUtc)
    {
        var settings = _appOptions.Current;
        settings.LastUpdateCheckUtc = checkedUtc;
        await _appOptions.SaveAsync(settings);
    }

    /// <summary>
    /// Example: a feed with no user channel gives the key "&lt;feed&gt;|*packaged*"; setting
    /// channel "beta" changes it to "&lt;feed&gt;|beta" and builds a new manager.
    /// </summary>
    private UpdateManager GetManager()
    {
        var feed = ResolveFeedLocation(_appOptions.Current);

        var options = new UpdateOptions();
        var explicitChannel = ResolveExplicitChannelOverride(
            _appOptions.Current.UpdateChannel,
            _appOptions.Current.UpdateChannelUserSet);
        if (explicitChannel is not null)
            options.ExplicitChannel = explicitChannel;

        // Rebuild whenever user-configured feed/channel change.
        var feedKey = $"{feed}|{explicitChannel ?? "*packaged*"}";
        if (_manager is not null && string.Equals(_managerFeedKey, feedKey, StringComparison.Ordinal))
            return _manager;

        var source = CreateSource(feed);
        _manager = new UpdateManager(source, options);
        _managerFeedKey = feedKey;
        return _manager;
    }

    internal static string? ResolveExplicitChannelOverride(string? settingsChannel, bool userSet)
    {
        // Only honour an explicit override if the user has actively set one in
        // Advanced settings -- otherwise let Velopack fall through to the
        // embedded package default.
        if (!userSet || string.IsNullOrWhiteSpace(settingsChannel))
            return null;
        return settingsChannel.Trim();
    }

    /// <summary>
    /// file: URIs are turned into local paths for the directory source, and plain paths are used as
    /// given.
    /// </summary>
    private static IUpdateSource CreateSource(string feed)
    {
        if (IsLocalFeedPath(feed))
        {
            var localPath = feed.StartsWith("file:", StringComparison.OrdinalIgnoreCase)
                ? new Uri(feed).LocalPath
                : feed;
            return new SimpleFileSource(new DirectoryInfo(localPath));
        }

        return new SimpleWebSource(feed);
    }

    /// <summary>
    /// Anything other than http(s) counts as local when it names an existing directory or contains
    /// a separator. So "feeds/stable" is local, but a bare "feeds" that doesn't exist goes to the
    /// web source.
    /// </summary>
    private static bool IsLocalFeedPath(string feed)
    {
        if (feed.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            return true;

        if (feed.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            feed.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return Directory.Exists(feed) || feed.Contains(Path.DirectorySeparatorChar) || feed.Contains('/');
    }

    /// <summary>
    /// Tests by creating and deleting a uniquely named file; a missing directory or any IO or
    /// permission error counts as not writable.
    /// </summary>
    private static bool IsPathWritable(string directory)
    {
        try
        {
            if (!Directory.Exists(directory))
                return false;

            var probe = Path.Combine(directory, $".dodalu-write-test-{Guid.NewGuid():N}");
            File.WriteAllText(probe, "ok");
            File.Delete(probe);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// IsDownloaded is false because a check never downloads the package.
    /// </summary>
    private static AppUpdateInfo ToInfo(UpdateInfo update)
    {
        return new AppUpdateInfo(
            update.TargetFullRelease.Version?.ToString() ?? "unknown",
            update.TargetFullRelease.NotesHTML,
            IsDownloaded: false);
    }

}
