/*
 * Keeps a shared JSON list of running process ids so each instance can add itself on start and, on
 * shutdown, learn whether it was the last. Register and UnregisterAndIsLastInstance go through
 * Mutate, which holds the file exclusively while it reads, applies the change, drops exited
 * processes and rewrites the sorted list; CountLiveInstances only reads. _gate serialises calls
 * within one coordinator, and _registered stops a second unregister, such as Dispose after an
 * explicit call, from touching the file.
 */
using System.Diagnostics;
using System.Text.Json;
using VelmeRex.Dodalu.Core;

namespace VelmeRex.Dodalu.App.Services.Updates;

/// <summary>Cross-process registry of running app instances.</summary>
public sealed class AppInstanceCoordinator : IDisposable
{
    // Registry file holding the process ids of every currently-running instance.
    // Mutated under an exclusive file lock. Read as [] on any failure.
    private readonly string _registryPath;
    private bool _registered;
    private readonly object _gate = new();
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };

    public AppInstanceCoordinator()
    {
        Directory.CreateDirectory(DodaluLocalState.Root);
        _registryPath = DodaluLocalState.LiveRegistryPath;
    }

    public void Register()
    {
        lock (_gate)
        {
            Mutate(pids =>
            {
                pids.Add(Environment.ProcessId);
                return pids;
            });
            _registered = true;
        }
    }

    /// <summary>
    /// Removes this process from the registry and reports whether no other live instance remains.
    /// </summary>
    public bool UnregisterAndIsLastInstance()
    {
        lock (_gate)
        {
            // Nothing is written here; a count of 0 or 1 live ids is reported as last.
            if (!_registered)
                return CountLiveInstances() <= 1;

            var pidsAfterRemoval = Mutate(pids => { pids.Remove(Environment.ProcessId); return pids; });
            _registered = false;
            // Counted after pruning, so [own, exited] becomes [] and reports true.
            return pidsAfterRemoval.Count == 0;
        }
    }

    public int CountLiveInstances()
    {
        lock (_gate)
            return ReadLivePids().Count;
    }

    public void Dispose() => UnregisterAndIsLastInstance();

    private HashSet<int> Mutate(Func<HashSet<int>, HashSet<int>> mutate)
    {
        // FileShare.None makes the read-modify-write exclusive across processes. A concurrent open
        // elsewhere fails with IOException, so the open is retried briefly before giving up.
        using var stream = OpenRegistryExclusive();
        var pids = ReadFromStream(stream);
        pids = PruneDead(mutate(pids));
        // Truncating first stops leftover bytes: writing [101] over [101,202] would otherwise
        // leave [101]202], which reads back as [].
        stream.SetLength(0);
        stream.Position = 0;
        JsonSerializer.Serialize(stream, pids.OrderBy(id => id).ToArray(), JsonOptions);
        stream.Flush();
        return pids;
    }

    private FileStream OpenRegistryExclusive()
    {
        // Attempts 0 to 49 sleep 20 ms and retry; the IOException from attempt 50 propagates, so a
        // lock held beyond about a second makes Mutate throw.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                return new FileStream(_registryPath, FileMode.OpenOrCreate, FileAccess.ReadWrite,
                    FileShare.None);
            }
            catch (IOException) when (attempt < 50)
            {
                Thread.Sleep(20);
            }
        }
    }

    private HashSet<int> ReadLivePids()
    {
        if (!File.Exists(_registryPath))
            return [];

        try
        {
            // While another process holds the FileShare.None stream, this open throws and the
            // count comes out as 0.
            using var stream = new FileStream(_registryPath, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite);
            return PruneDead(ReadFromStream(stream));
        }
        catch
        {
            return [];
        }
    }

    private static HashSet<int> ReadFromStream(FileStream stream)
    {
        if (stream.Length == 0L)
            return [];

        stream.Position = 0L;
        try
        {
            var ids = JsonSerializer.Deserialize<int[]>(stream) ?? [];
            return ids.ToHashSet();
        }
        catch
        {
            return [];
        }
    }

    private static HashSet<int> PruneDead(HashSet<int> pids)
    {
        pids.RemoveWhere(static pid =>
        {
            try
            {
                using var process = Process.GetProcessById(pid);
                return process.HasExited;
            }
            catch
            {
                // GetProcessById throws for an id with no process, so that id is removed as
                // exited.
                return true;
            }
        });
        return pids;
    }
}
