namespace VelmeRex.Dodalu.App.Services.Licensing;

/// <summary>Which store or key scheme a provider speaks for.</summary>
public enum LicenseCommerceKind
{
    Polar,
    Signed,
}

/// <summary>Checks licence keys and tells where to buy one.</summary>
public interface ILicenseCommerceProvider
{
    LicenseCommerceKind Kind { get; }

    Task<LicenseSnapshot> ValidateAsync(string? licenseKey, CancellationToken cancellationToken = default);

    Task<LicenseCheckoutInfo> GetCheckoutInfoAsync(CancellationToken cancellationToken = default);

    Task<bool> TryDeactivateInstallationAsync(string licenseKey, CancellationToken cancellationToken = default);
}
