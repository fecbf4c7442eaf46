/*
 * Defines the nag stages and the immutable license snapshot that providers return and
 * LicenseService publishes. The snapshot also derives registration badge text from the buyer's
 * name and email.
 */
namespace VelmeRex.Dodalu.App.Services.Licensing;

/// <summary>Nag dialogue progression while still unlicensed.</summary>
public enum LicenseNagStage
{
    Welcome = 0,
    Guilt = 1,
}

/// <summary>
/// The trailing buyer and activation fields are optional, so a provider can leave them out.
/// </summary>
public sealed record LicenseSnapshot(
    LicenseState State,
    string? LicenseKey,
    string? DisplayName,
    DateTimeOffset? ExpiresAt,
    string? Detail,
    string? CustomerName = null,
    string? CustomerEmail = null,
    string? ActivationInstanceId = null)
{
    /// <summary>True when a licensed snapshot carries buyer identity.</summary>
    public bool HasRegistrationBadge =>
        State == LicenseState.Licensed
        && (!string.IsNullOrWhiteSpace(CustomerName) || !string.IsNullOrWhiteSpace(CustomerEmail));

    /// <summary>
    /// Trims both parts and picks the most specific form: name with email, name only, email only,
    /// else plain "Registered". For example, name " N " with no email gives "Registered to: N".
    /// </summary>
    public string RegistrationBadgeText
    {
        get
        {
            var name = CustomerName?.Trim();
            var email = CustomerEmail?.Trim();
            if (!string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(email))
                return $"Registered to: {name} ({email})";
            if (!string.IsNullOrWhiteSpace(name))
                return $"Registered to: {name}";
            if (!string.IsNullOrWhiteSpace(email))
                return $"Registered to: {email}";
            return "Registered";
        }
    }
}
