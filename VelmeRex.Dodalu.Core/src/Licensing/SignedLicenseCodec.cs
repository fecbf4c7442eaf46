using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace VelmeRex.Dodalu.Core.Licensing;

/// <summary>
/// Offline licence keys of the form <c>DODALU1.&lt;payload&gt;.&lt;signature&gt;</c>, both parts
/// base64url. The payload is UTF-8 JSON <c>{"owner":…,"email":…}</c>; the signature is ECDSA P-256
/// with SHA-256 over the payload bytes, checked against the public key below.
/// </summary>
public static class SignedLicenseCodec
{
    private const string Prefix = "DODALU1.";

    // The public key is a point made in the open, so that nobody holds its private half: x is the
    // SHA-256 of this phrase and a counter, counting up until x³ − 3x + b is a square mod p, and y
    // is that square's root. No private key was ever chosen, so anyone can check that none exists.
    private const string PublicKeyPhrase = "Dodalu offline licence key: a P-256 point whose private half nobody holds";

    private static readonly Lazy<ECParameters> PublicKey = new(DerivePublicKey);

    /// <summary>True when the text has the key's shape; the signature is not checked.</summary>
    public static bool LooksLikeSignedKey(string? key) => TrySplit(key, out _, out _);

    /// <summary>True only when the signature over the payload verifies and it names an owner and email.</summary>
    public static bool TryValidate(string? key, out string owner, out string email)
    {
        owner = "";
        email = "";
        if (!TrySplit(key, out var payload, out var signature))
            return false;
        using var ecdsa = ECDsa.Create(PublicKey.Value);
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

    private static ECParameters DerivePublicKey()
    {
        var p = BigInteger.Parse("0ffffffff00000001000000000000000000000000ffffffffffffffffffffffff", NumberStyles.HexNumber);
        var b = BigInteger.Parse("05ac635d8aa3a93e7b3ebbd55769886bc651d06b0cc53b0f63bce3c3e27d2604b", NumberStyles.HexNumber);
        for (var counter = 0; ; counter++)
        {
            var x = new BigInteger(SHA256.HashData(Encoding.UTF8.GetBytes($"{PublicKeyPhrase} {counter}")), isUnsigned: true, isBigEndian: true);
            if (x >= p)
                continue;
            var a = ((x * x * x - 3 * x + b) % p + p) % p;
            // p ≡ 3 (mod 4), so a^((p+1)/4) is a square root of a whenever a has one.
            var y = BigInteger.ModPow(a, (p + 1) / 4, p);
            if (y * y % p != a)
                continue;
            return new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q = new ECPoint { X = Coordinate(x), Y = Coordinate(y) },
            };
        }
    }

    private static byte[] Coordinate(BigInteger value)
    {
        var bytes = value.ToByteArray(isUnsigned: true, isBigEndian: true);
        return [.. new byte[32 - bytes.Length], .. bytes];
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
