/*
 * Holds the current license snapshot and nag stage and raises Changed when either is replaced.
 * RefreshAsync prefers the MAC-checked cache in settings and calls the provider only when that
 * cache fails. A cache past the soft revalidation age also starts a background provider check that
 * may update or wipe it. ApplyKeyAsync and ClearKeyAsync go through the provider and save the
 * outcome. The nag stage comes from the age of the local state root, which AdvanceNagStageAsync
 * rewrites to switch stages.
 */
using VelmeRex.Dodalu.App.Models;
using VelmeRex.Dodalu.Core;

namespace VelmeRex.Dodalu.App.Services.Licensing;

public sealed class LicenseService : ILicenseService
{
    /// <summary>Shareware nag phases: Welcome grace, then the guilt nag until a valid key is applied.</summary>
    public static readonly TimeSpan WelcomePeriod = TimeSpan.FromDays(30);

    private readonly AppOptionsService _appOptions;
    private readonly ILicenseCommerceProvider _provider;
    /// <summary>
    /// Recomputed from the state root's birth time after each snapshot change rather than stored in
    /// settings.
    /// </summary>
    private LicenseNagStage _nagStage;

    /// <summary>
    /// Value before the first RefreshAsync; its Unlicensed state makes ShowNagUi true until then.
    /// </summary>
    private LicenseSnapshot _current = new(
        LicenseState.Unlicensed,
        null,
        null,
        null,
        "Not refreshed yet.");

    public LicenseService(
        AppOptionsService appOptions,
        ILicenseCommerceProvider provider)
    {
        _appOptions = appOptions;
        _provider = provider;
    }

    public LicenseSnapshot Current => _current;

    public event EventHandler? Changed;

    /// <summary>
    /// Any other state hides the nag.
    /// </summary>
    public bool ShowNagUi =>
        _current.State is LicenseState.Unlicensed or LicenseState.InvalidKey;

    public LicenseNagStage NagStage => _nagStage;

    public bool IsWelcomePeriod => _nagStage == LicenseNagStage.Welcome;

    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        // Settings must be loaded before the cache fields are read.
        await _appOptions.EnsureLoadedAsync();
        var settings = _appOptions.Current;

        if (LicenseCacheIntegrity.TryReadTrustedCache(settings, out var trusted))
        {
            _current = trusted;
            _nagStage = ResolveNagStage();
            Changed?.Invoke(this, EventArgs.Empty);

            // Not awaited: the trusted result is already published, and the revalidation swallows
            // its own errors.
            if (LicenseCacheIntegrity.NeedsSoftRevalidate(settings))
                _ = SoftRevalidateAsync(cancellationToken);
            return;
        }

        // The cache is missing, altered, unsigned or too old, so whatever key settings hold,
        // possibly null, is validated afresh.
        await ValidateAndPersistAsync(settings.LicenseKey, cancellationToken);
    }

    public async Task<LicenseSnapshot> ApplyKeyAsync(
        string? licenseKey,
        CancellationToken cancellationToken = default)
    {
        await _appOptions.EnsureLoadedAsync();
        return await ValidateAndPersistAsync(licenseKey, cancellationToken);
    }

    public async Task ClearKeyAsync(CancellationToken cancellationToken = default)
    {
        // With the signed provider a null key yields Unlicensed, so the cache fields are wiped and
        // saved.
        await ApplyKeyAsync(null, cancellationToken);
    }

    public Task<LicenseCheckoutInfo> GetCheckoutInfoAsync(CancellationToken cancellationToken = default) =>
        _provider.GetCheckoutInfoAsync(cancellationToken);

    public async Task<bool> TryDeactivateCurrentInstallationAsync(CancellationToken cancellationToken = default)
    {
        await _appOptions.EnsureLoadedAsync();
        // Takes the key from settings first, then from the in-memory snapshot; with neither, there
        // is nothing to deactivate.
        var key = _appOptions.Current.LicenseKey?.Trim();
        if (string.IsNullOrWhiteSpace(key))
            key = _current.LicenseKey?.Trim();
        if (string.IsNullOrWhiteSpace(key))
            return false;

        // Provider failures come back as false rather than thrown.
        try
        {
            return await _provider.TryDeactivateInstallationAsync(key, cancellationToken);
        }
        catch
        {
            return false;
        }
    }

    public Task<LicenseNagStage> AdvanceNagStageAsync(CancellationToken cancellationToken = default)
    {
        // Toggles between stages. From Welcome the birth time moves to 31 days ago (the 30-day
        // welcome plus one), giving Guilt; from Guilt it moves to now, giving Welcome.
        var wantFreeloader = ResolveNagStage() == LicenseNagStage.Welcome;
        DodaluLocalState.TrySetRootBirthUtc(
            wantFreeloader
                ? DateTimeOffset.UtcNow - WelcomePeriod - TimeSpan.FromDays(1)
                : DateTimeOffset.UtcNow);
        _nagStage = ResolveNagStage();
        Changed?.Invoke(this, EventArgs.Empty);
        return Task.FromResult(_nagStage);
    }

    private async Task SoftRevalidateAsync(CancellationToken cancellationToken)
    {
        try
        {
            await _appOptions.EnsureLoadedAsync();
            var settings = _appOptions.Current;
            var key = settings.LicenseKey;
            if (string.IsNullOrWhiteSpace(key))
                return;

            var fresh = await _provider.ValidateAsync(key, cancellationToken);
            // Only these two answers act; any other state leaves the trusted cache and snapshot as
            // they are.
            switch (fresh.State)
            {
                case LicenseState.Licensed:
                    // Rewriting refreshes the validation time and MAC, which restarts the offline
                    // grace window.
                    LicenseCacheIntegrity.WriteTrustedCache(settings, fresh);
                    await _appOptions.SaveAsync(settings);
                    _current = fresh;
                    Changed?.Invoke(this, EventArgs.Empty);
                    break;
                case LicenseState.InvalidKey:
                    LicenseCacheIntegrity.ClearTrustedCache(settings);
                    await _appOptions.SaveAsync(settings);
                    // The key is dropped from the snapshot, as ValidateAndPersistAsync does for
                    // rejected keys.
                    _current = fresh with { LicenseKey = null };
                    _nagStage = ResolveNagStage();
                    Changed?.Invoke(this, EventArgs.Empty);
                    break;
            }
        }
        catch
        {
            // Soft revalidation never beats local trust.
        }
    }

    private async Task<LicenseSnapshot> ValidateAndPersistAsync(
        string? licenseKey,
        CancellationToken cancellationToken)
    {
        // Callers must already have loaded settings; RefreshAsync and ApplyKeyAsync both do this
        // first.
        var settings = _appOptions.Current;
        var snapshot = await _provider.ValidateAsync(licenseKey, cancellationToken);

        if (snapshot.State == LicenseState.Licensed)
        {
            LicenseCacheIntegrity.WriteTrustedCache(settings, snapshot);
        }
        else
        {
            LicenseCacheIntegrity.ClearTrustedCache(settings);
            // Unlicensed and invalid results carry no key; other non-licensed states keep theirs.
            if (snapshot.State is LicenseState.Unlicensed or LicenseState.InvalidKey)
                snapshot = snapshot with { LicenseKey = null };
        }

        await _appOptions.SaveAsync(settings);
        _current = snapshot;
        _nagStage = ResolveNagStage();
        Changed?.Invoke(this, EventArgs.Empty);
        return snapshot;
    }

    private static LicenseNagStage ResolveNagStage()
    {
        // A root 29 days old gives Welcome, while one 30 days old or older gives Guilt.
        var birth = DodaluLocalState.EnsureRootBirthUtc();
        var age = DateTimeOffset.UtcNow - birth;
        return age < WelcomePeriod
            ? LicenseNagStage.Welcome
            : LicenseNagStage.Guilt;
    }
}
