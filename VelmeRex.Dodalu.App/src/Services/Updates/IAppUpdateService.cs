/*
 * Describes app updates to the UI. The properties report the running version, install kind, feed,
 * channel and the last check's time and status. The methods check for an update, then either
 * download it to apply when the last instance exits, or apply it and restart at once, with
 * optional progress reports.
 */
namespace VelmeRex.Dodalu.App.Services.Updates;

/// <summary>Checks for, downloads and applies app updates.</summary>
public interface IAppUpdateService
{
    bool IsPackagedInstall { get; }

    bool HasDeferredUpdate { get; }

    string CurrentVersion { get; }

    string UpdateFeedDisplay { get; }

    string UpdateChannelDisplay { get; }

    DateTimeOffset? LastCheckUtc { get; }

    string? LastCheckStatus { get; }

    bool CanApplyWithoutElevation { get; }

    Task<AppUpdateCheckResult> CheckForUpdateAsync(CancellationToken cancellationToken = default);

    Task DownloadAndDeferUntilExitAsync(
        AppUpdateInfo update,
        IProgress<int>? downloadProgress = null,
        CancellationToken cancellationToken = default);

    bool TryApplyDeferredOnLastInstanceExit();

    Task ApplyAndRestartAsync(
        AppUpdateInfo update,
        IProgress<int>? downloadProgress = null,
        IProgress<string>? phase = null,
        CancellationToken cancellationToken = default);
}
