/*
 * Commerce provider registered under the Polar kind. Its deactivation call completes at once with
 * false, so LicenseService reports that no installation was deactivated.
 */
using VelmeRex.Dodalu.App.Models;

namespace VelmeRex.Dodalu.App.Services.Licensing;

public sealed class PolarLicenseCommerceProvider : ILicenseCommerceProvider
{
    public LicenseCommerceKind Kind => LicenseCommerceKind.Polar;

    public Task<LicenseSnapshot> ValidateAsync(
        string? licenseKey,
        CancellationToken cancellationToken = default) =>
        throw new NotImplementedException("Polar provider is not implemented yet.");

    public Task<LicenseCheckoutInfo> GetCheckoutInfoAsync(
        CancellationToken cancellationToken = default) =>
        throw new NotImplementedException("Polar provider is not implemented yet.");

    public Task<bool> TryDeactivateInstallationAsync(
        string licenseKey,
        CancellationToken cancellationToken = default) =>
        Task.FromResult(false);
}
