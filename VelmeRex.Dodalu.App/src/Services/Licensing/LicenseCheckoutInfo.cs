namespace VelmeRex.Dodalu.App.Services.Licensing;

/// <summary>
/// Public purchase/entry-point info for nag and registration UI (no hardcoded store URLs in visual code).
/// </summary>
public sealed record LicenseCheckoutInfo(
    string CheckoutUrl,
    string ButtonLabel);
