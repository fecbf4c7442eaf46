/*
 * Validates license keys locally through SignedLicenseCodec. A blank key gives Unlicensed; text
 * that is not a signed blob, or whose signature fails, gives InvalidKey; otherwise the result is
 * Licensed with the owner and email read from the key. Checkout info is fixed, and deactivation
 * always reports false.
 */
using VelmeRex.Dodalu.App.Models;
using VelmeRex.Dodalu.Core.Licensing;

namespace VelmeRex.Dodalu.App.Services.Licensing;

/// <summary>Offline signed evergreen license keys.</summary>
public sealed class SignedLicenseCommerceProvider : ILicenseCommerceProvider
{
    public LicenseCommerceKind Kind => LicenseCommerceKind.Signed;

    public Task<LicenseSnapshot> ValidateAsync(
        string? licenseKey,
        CancellationToken cancellationToken = default)
    {
        // Trimmed once, so every snapshot carries the same normalized key that the cache later
        // covers with its MAC.
        var trimmed = licenseKey?.Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            return Task.FromResult(new LicenseSnapshot(
                LicenseState.Unlicensed,
                null,
                null,
                null,
                "No license key."));
        }

        // The shape check runs before the signature check, so the two failures get distinct
        // details.
        if (!SignedLicenseCodec.LooksLikeSignedKey(trimmed))
        {
            return Task.FromResult(new LicenseSnapshot(
                LicenseState.InvalidKey,
                trimmed,
                null,
                null,
                "Not a signed Dodalu license blob."));
        }

        if (!SignedLicenseCodec.TryValidate(trimmed, out var owner, out var email))
        {
            return Task.FromResult(new LicenseSnapshot(
                LicenseState.InvalidKey,
                trimmed,
                null,
                null,
                "Signed license signature is invalid."));
        }

        // No expiry is set, so a valid key stays Licensed here; only the trusted cache ages out.
        return Task.FromResult(new LicenseSnapshot(
            LicenseState.Licensed,
            trimmed,
            "Dodalu License",
            null,
            "Signed evergreen license.",
            owner,
            email));
    }

    public Task<LicenseCheckoutInfo> GetCheckoutInfoAsync(
        CancellationToken cancellationToken = default) =>
        Task.FromResult(new LicenseCheckoutInfo(
            "https://www.store.example",
            "Buy Dodalu"));

    public Task<bool> TryDeactivateInstallationAsync(
        string licenseKey,
        CancellationToken cancellationToken = default) =>
        Task.FromResult(false);
}
