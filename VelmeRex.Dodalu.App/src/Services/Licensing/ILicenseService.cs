/*
 * An interface only: callers read the licence snapshot and nag flags, can subscribe to Changed,
 * and change state through asynchronous refresh, key, deactivation and nag-stage calls, each
 * taking an optional cancellation token.
 */
namespace VelmeRex.Dodalu.App.Services.Licensing;

/// <summary>The licence state and nag stage the window, nag and status bar read.</summary>
public interface ILicenseService
{
    LicenseSnapshot Current { get; }

    event EventHandler? Changed;

    bool ShowNagUi { get; }

    LicenseNagStage NagStage { get; }

    bool IsWelcomePeriod { get; }

    Task RefreshAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes a key that may be null and returns the snapshot that results.
    /// </summary>
    Task<LicenseSnapshot> ApplyKeyAsync(string? licenseKey, CancellationToken cancellationToken = default);

    Task ClearKeyAsync(CancellationToken cancellationToken = default);

    Task<LicenseCheckoutInfo> GetCheckoutInfoAsync(CancellationToken cancellationToken = default);

    Task<bool> TryDeactivateCurrentInstallationAsync(CancellationToken cancellationToken = default);

    Task<LicenseNagStage> AdvanceNagStageAsync(CancellationToken cancellationToken = default);
}
