/*
 * Keeps a license result in settings so a later start can trust it without asking the provider.
 * WriteTrustedCache copies the snapshot's key and holder fields, stamps the current UTC time and
 * stores an HMAC-SHA256 over them. TryReadTrustedCache recomputes that HMAC, re-verifies the key's
 * signature and checks the age before rebuilding a Licensed snapshot. ClearTrustedCache nulls the
 * same six fields, and NeedsSoftRevalidate tells the caller when the cache is old enough for a
 * background recheck.
 */
using System.Security.Cryptography;
using System.Text;
using VelmeRex.Dodalu.App.Models;
using VelmeRex.Dodalu.Core.Licensing;

namespace VelmeRex.Dodalu.App.Services.Licensing;

/// <summary>
/// Trusted/offline license cache, protected by an HMAC over the cached license fields in settings.
/// </summary>
public static class LicenseCacheIntegrity
{
    /// <summary>
    /// How long a cached validation is trusted with no fresh check; past it TryReadTrustedCache
    /// fails and RefreshAsync goes back to the provider.
    /// </summary>
    public static readonly TimeSpan OfflineGrace = TimeSpan.FromDays(90);
    /// <summary>
    /// Cache age at which NeedsSoftRevalidate starts returning true, while the cache stays trusted
    /// until OfflineGrace.
    /// </summary>
    public static readonly TimeSpan SoftRevalidateAfter = TimeSpan.FromDays(3);

    /// <summary>
    /// ComputeMac keys the HMAC with these UTF-8 bytes, so changing them makes every stored
    /// LicenseCacheMac fail to match.
    /// </summary>
    private static readonly byte[] MacKey = Encoding.UTF8.GetBytes("REPLACE_WITH_LICENSE_CACHE_MAC_KEY");

    /// <summary>
    /// Returns uppercase hex of the HMAC over the payload, 64 characters for the 32-byte hash.
    /// </summary>
    public static string ComputeMac(AppSettings settings)
    {
        var payload = BuildPayload(settings);
        var bytes = HMACSHA256.HashData(MacKey, Encoding.UTF8.GetBytes(payload));
        return Convert.ToHexString(bytes);
    }

    /// <summary>
    /// Succeeds only if the key, MAC and validation time are all present, the MAC matches, the key's
    /// signature verifies and the age is between 0 and 90 days. On failure the snapshot stays
    /// Unlicensed.
    /// </summary>
    public static bool TryReadTrustedCache(AppSettings settings, out LicenseSnapshot snapshot)
    {
        // Starts from an Unlicensed snapshot so every early return hands back the same empty
        // result.
        snapshot = new LicenseSnapshot(
            LicenseState.Unlicensed,
            null,
            null,
            null,
            null,
            null);

        if (string.IsNullOrWhiteSpace(settings.LicenseKey)
            || string.IsNullOrWhiteSpace(settings.LicenseCacheMac)
            || settings.LicenseValidatedUtc is not { } validated)
            return false;

        // Compares the stored MAC with one recomputed from the current fields, so an edit to the
        // key, holder name, email or validation time makes this fail.
        if (!FixedTimeEqualsHex(ComputeMac(settings), settings.LicenseCacheMac))
            return false;

        // Anyone can read the MAC key, so a cache over a key that no signature backs (the offline
        // check the provider makes) counts as altered.
        if (!SignedLicenseCodec.TryValidate(settings.LicenseKey, out _, out _))
            return false;

        // A validation time in the future gives a negative age and is rejected, as is one older
        // than the grace; validated 91 days ago fails, 89 days ago passes.
        var age = DateTimeOffset.UtcNow - validated;
        if (age < TimeSpan.Zero || age > OfflineGrace)
            return false;

        // Holder details come from settings, while expiry and instance id are left null.
        snapshot = new LicenseSnapshot(
            LicenseState.Licensed,
            settings.LicenseKey,
            "Licensed",
            null,
            "Trusted local license cache.",
            settings.LicenseHolderName,
            settings.LicenseHolderEmail);
        return true;
    }

    public static void WriteTrustedCache(AppSettings settings, LicenseSnapshot snapshot)
    {
        // Anything not Licensed, or without a key, wipes the cache instead of storing it.
        if (snapshot.State != LicenseState.Licensed || string.IsNullOrWhiteSpace(snapshot.LicenseKey))
        {
            ClearTrustedCache(settings);
            return;
        }

        settings.LicenseKey = snapshot.LicenseKey.Trim();
        settings.LicenseHolderName = snapshot.CustomerName?.Trim();
        settings.LicenseHolderEmail = snapshot.CustomerEmail?.Trim();
        settings.LicenseInstanceId = snapshot.ActivationInstanceId?.Trim();
        // The timestamp must be set before the MAC is computed, because ComputeMac reads the
        // fields just assigned and the MAC has to cover them.
        settings.LicenseValidatedUtc = DateTimeOffset.UtcNow;
        settings.LicenseCacheMac = ComputeMac(settings);
    }

    public static void ClearTrustedCache(AppSettings settings)
    {
        settings.LicenseKey = null;
        settings.LicenseHolderName = null;
        settings.LicenseHolderEmail = null;
        settings.LicenseInstanceId = null;
        settings.LicenseValidatedUtc = null;
        settings.LicenseCacheMac = null;
    }

    public static bool NeedsSoftRevalidate(AppSettings settings)
    {
        // With no validation time, a recheck is always due.
        if (settings.LicenseValidatedUtc is not { } validated)
            return true;
        return DateTimeOffset.UtcNow - validated >= SoftRevalidateAfter;
    }

    /// <summary>
    /// Each field is trimmed, null becomes empty, the fields are joined by newlines and the time is
    /// written in round-trip "O" format of its UTC value. LicenseInstanceId is not part of the
    /// payload.
    /// </summary>
    private static string BuildPayload(AppSettings settings) =>
        string.Join(
            '\n',
            settings.LicenseKey?.Trim() ?? "",
            settings.LicenseHolderName?.Trim() ?? "",
            settings.LicenseHolderEmail?.Trim() ?? "",
            settings.LicenseValidatedUtc?.UtcDateTime.ToString("O") ?? "");

    /// <summary>
    /// Decodes both hex strings and compares the bytes in constant time. Hex decoding accepts
    /// either case, and a blank or malformed stored value returns false instead of throwing.
    /// </summary>
    private static bool FixedTimeEqualsHex(string expectedHex, string actualHex)
    {
        if (string.IsNullOrWhiteSpace(actualHex))
            return false;
        try
        {
            var expected = Convert.FromHexString(expectedHex);
            var actual = Convert.FromHexString(actualHex.Trim());
            return CryptographicOperations.FixedTimeEquals(expected, actual);
        }
        catch
        {
            return false;
        }
    }
}
