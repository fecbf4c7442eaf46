using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace VelmeRex.Dodalu.Core.Licensing;

/// <summary>
/// Offline licence keys of the form <c>DODALU1.&lt;payload&gt;.&lt;signature&gt;</c>, both parts
/// base64url. The payload is UTF-8 JSON <c>{"owner":…,"email":…}</c>; the signature is ECDSA P-256
/// with SHA-256 over the payload bytes, checked against the public key below. Only the public key
/// is in the code; no signing key is kept in this repository.
/// </summary>
public static class SignedLicenseCodec
{
    private const string Prefix = "DODALU1.";

    private const string PublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEek9qt+e56EBmp0JJsfQd+bmn7/lfL7G045CqobDnCtjXZwvrQsipXPI4Bumo2MI7mgzKj2ZW68IzLkIH1xhK/g==";

    /// <summary>True when the text has the key's shape; the signature is not checked.</summary>
    public static bool LooksLikeSignedKey(string? key) => TrySplit(key, out _, out _);

    /// <summary>True only when the signature over the payload verifies and it names an owner and email.</summary>
    public static bool TryValidate(string? key, out string owner, out string email)
    {
        owner = "";
        email = "";
        if (!TrySplit(key, out var payload, out var signature))
            return false;
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
        if (!ecdsa.VerifyData(payload, signature, HashAlgorithmName.SHA256))
            return false;
        try
        {
            using var document = JsonDocument.Parse(payload);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("owner", out var ownerValue) || ownerValue.ValueKind != JsonValueKind.String
                || !root.TryGetProperty("email", out var emailValue) || emailValue.ValueKind != JsonValueKind.String
                || string.IsNullOrWhiteSpace(ownerValue.GetString()) || string.IsNullOrWhiteSpace(emailValue.GetString()))
                return false;
            owner = ownerValue.GetString()!.Trim();
            email = emailValue.GetString()!.Trim();
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static bool TrySplit(string? key, out byte[] payload, out byte[] signature)
    {
        payload = [];
        signature = [];
        var text = key?.Trim();
        if (text is null || !text.StartsWith(Prefix, StringComparison.Ordinal))
            return false;
        var parts = text[Prefix.Length..].Split('.');
        return parts.Length == 2
            && TryDecode(parts[0], out payload) && payload.Length > 0
            && TryDecode(parts[1], out signature) && signature.Length > 0;
    }

    private static bool TryDecode(string part, out byte[] bytes)
    {
        bytes = [];
        if (part.Length == 0 || part.Any(ch => !(char.IsAsciiLetterOrDigit(ch) || ch is '-' or '_')))
            return false;
        var base64 = part.Replace('-', '+').Replace('_', '/');
        base64 = base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=');
        try
        {
            bytes = Convert.FromBase64String(base64);
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
