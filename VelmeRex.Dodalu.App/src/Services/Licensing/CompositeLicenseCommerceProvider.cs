namespace VelmeRex.Dodalu.App.Services.Licensing;

/// <summary>
/// Asks each provider in turn. A key is Licensed only when a provider licenses it; otherwise the
/// first provider's refusal stands (Unlicensed for no key, InvalidKey for any other key). A
/// provider not implemented in this build is passed over.
/// </summary>
public sealed class CompositeLicenseCommerceProvider : ILicenseCommerceProvider
{
    private readonly IReadOnlyList<ILicenseCommerceProvider> _providers;

    public CompositeLicenseCommerceProvider(params IReadOnlyList<ILicenseCommerceProvider> providers)
    {
        _providers = providers;
    }

    /// <summary>Offline signed keys first; the Polar store after them.</summary>
    public static CompositeLicenseCommerceProvider CreateDefault() =>
        new(new SignedLicenseCommerceProvider(), new PolarLicenseCommerceProvider());

    public LicenseCommerceKind Kind => _providers[0].Kind;

    public async Task<LicenseSnapshot> ValidateAsync(string? licenseKey, CancellationToken cancellationToken = default)
    {
        LicenseSnapshot? refusal = null;
        foreach (var provider in _providers)
        {
            LicenseSnapshot snapshot;
            try
            {
                snapshot = await provider.ValidateAsync(licenseKey, cancellationToken);
            }
            catch (NotImplementedException)
            {
                continue;
            }

            if (snapshot.State == LicenseState.Licensed)
                return snapshot;
            refusal ??= snapshot;
        }

        return refusal ?? new LicenseSnapshot(LicenseState.InvalidKey, licenseKey?.Trim(), null, null, "No licence provider accepts this key.");
    }

    public Task<LicenseCheckoutInfo> GetCheckoutInfoAsync(CancellationToken cancellationToken = default) =>
        _providers[0].GetCheckoutInfoAsync(cancellationToken);

    public async Task<bool> TryDeactivateInstallationAsync(string licenseKey, CancellationToken cancellationToken = default)
    {
        var any = false;
        foreach (var provider in _providers)
            any |= await provider.TryDeactivateInstallationAsync(licenseKey, cancellationToken);
        return any;
    }
}
