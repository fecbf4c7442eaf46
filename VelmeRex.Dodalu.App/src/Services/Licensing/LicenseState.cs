namespace VelmeRex.Dodalu.App.Services.Licensing;

/// <summary>Outcome of a licence check. An invalid key nags the same as having no key.</summary>
public enum LicenseState
{
    Unlicensed,
    Licensed,
    InvalidKey,
}
