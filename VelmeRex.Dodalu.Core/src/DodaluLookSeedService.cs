using System.Security.Cryptography;
using System.Text.Json;
using VelmeRex.Dodalu.Core.Models;

namespace VelmeRex.Dodalu.Core;

/// <summary>
/// Shares a board's look through the project folder. The shared copy in the project root (with
/// <c>useSharedLook: true</c>) is the seed; a private look records the hash of the seed it last
/// took or gave in <see cref="DodaluLook.SeedHash"/>, so a changed seed can be offered again.
/// </summary>
public sealed class DodaluLookSeedService
{
    private readonly DodaluLookStore _looks;
    private readonly JsonSerializerOptions _json = DodaluJsonOptions.Create(indented: true);

    public DodaluLookSeedService()
        : this(new DodaluLookStore())
    {
    }

    public DodaluLookSeedService(DodaluLookStore looks)
    {
        ArgumentNullException.ThrowIfNull(looks);
        _looks = looks;
    }

    /// <summary>The look in use for the board; a board without one gets a default look written.</summary>
    public Task<DodaluLook> EnsureInitialLookAsync(string projectRoot, string projectId, CancellationToken cancellationToken = default) =>
        _looks.LoadAsync(projectRoot, projectId, cancellationToken);

    /// <summary>Writes the look in use into the project root as the shared seed.</summary>
    public async Task PublishAsync(string projectRoot, string projectId, CancellationToken cancellationToken = default)
    {
        var look = await _looks.LoadAsync(projectRoot, projectId, cancellationToken);
        look.UseSharedLook = true;
        Stamp(look);
        await _looks.SaveAsync(projectRoot, look, cancellationToken);
    }

    /// <summary>Keeps the look in use as this user's private look; the project's shared copy stays.</summary>
    public async Task UnshareAsync(string projectRoot, string projectId, CancellationToken cancellationToken = default)
    {
        var look = await _looks.LoadAsync(projectRoot, projectId, cancellationToken);
        look.UseSharedLook = false;
        Stamp(look);
        await _looks.SaveAsync(projectRoot, look, cancellationToken);
    }

    /// <summary>True when a private look is in use and the project's shared look differs from its seed.</summary>
    public async Task<bool> HasUpdateAsync(string projectRoot, string projectId, CancellationToken cancellationToken = default)
    {
        var seed = await TryReadSeedAsync(projectRoot, cancellationToken);
        if (seed is null || IsSeedInUse(projectRoot, projectId))
            return false;
        var look = await _looks.LoadAsync(projectRoot, projectId, cancellationToken);
        return !string.Equals(look.SeedHash, Hash(seed), StringComparison.Ordinal);
    }

    /// <summary>Copies the project's shared look into the private look in use; false when there is none.</summary>
    public async Task<bool> AdoptSeedAsync(string projectRoot, string projectId, CancellationToken cancellationToken = default)
    {
        var seed = await TryReadSeedAsync(projectRoot, cancellationToken);
        if (seed is null || IsSeedInUse(projectRoot, projectId))
            return false;
        var current = await _looks.LoadAsync(projectRoot, projectId, cancellationToken);
        seed.ProjectId = current.ProjectId;
        seed.UseSharedLook = false;
        Stamp(seed);
        await _looks.SaveAsync(projectRoot, seed, cancellationToken);
        return true;
    }

    private bool IsSeedInUse(string projectRoot, string projectId) =>
        string.Equals(
            Path.GetFullPath(_looks.GetLookPath(projectRoot, projectId)),
            Path.GetFullPath(Path.Combine(projectRoot, DodaluLookStore.LookFileName)),
            StringComparison.OrdinalIgnoreCase);

    private async Task<DodaluLook?> TryReadSeedAsync(string projectRoot, CancellationToken cancellationToken)
    {
        var path = Path.Combine(projectRoot, DodaluLookStore.LookFileName);
        if (!File.Exists(path))
            return null;
        try
        {
            await using var stream = AtomicFile.OpenReadWithRetry(path);
            var look = await JsonSerializer.DeserializeAsync<DodaluLook>(stream, _json, cancellationToken);
            return look is { UseSharedLook: true } ? look : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private void Stamp(DodaluLook look)
    {
        look.SeedHash = Hash(look);
        look.SeedUpdatedUtc = DateTimeOffset.UtcNow;
    }

    /// <summary>Hash of what the look shows, leaving out identity, sharing and seed fields.</summary>
    private string Hash(DodaluLook look)
    {
        var shown = JsonSerializer.Deserialize<DodaluLook>(JsonSerializer.SerializeToUtf8Bytes(look, _json), _json)!;
        shown.ProjectId = "";
        shown.UseSharedLook = false;
        shown.SeedHash = null;
        shown.SeedUpdatedUtc = null;
        return Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(shown, _json)), 0, 8).ToLowerInvariant();
    }
}
