/*
 * Keeps a shared JSON file of open projects, with one entry per instance id, that several
 * processes update. Register, heartbeat and unregister each take a named mutex derived from the
 * catalog path, read the whole file, edit the entry list and write it back through a temp file
 * that is swapped into place. Listing reads without the mutex and hides entries whose last
 * heartbeat is older than the stale threshold, so an instance must heartbeat more often than that
 * to stay listed. Reads and the final swap retry on IO and access errors.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelmeRex.Dodalu.Core;

public sealed class DodaluProjectCatalog
{
   /// <summary>
   /// ListOpenProjectsAsync hides entries older than this; it applies unless a caller passes its
   /// own threshold.
   /// </summary>
   public static readonly TimeSpan DefaultStaleThreshold = TimeSpan.FromMinutes(2);
   private static readonly TimeSpan FileRetryDelay = TimeSpan.FromMilliseconds(75);
   private static readonly TimeSpan CatalogLockTimeout = TimeSpan.FromSeconds(5);
   /// <summary>
   /// With 75 ms between tries, attempts 1 to 11 can each fail and wait, so about 825 ms pass
   /// before the twelfth failure is thrown.
   /// </summary>
   private const int MaxFileAttempts = 12;
   /// <summary>
   /// These settings set the on-disk shape, for example "entries" and "lastHeartbeatUtc", which
   /// every process sharing the file must agree on.
   /// </summary>
   private static readonly JsonSerializerOptions JsonOptions = new()
   {
      PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
      DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
      WriteIndented = true
   };

   private readonly string _catalogPath;
   private readonly TimeSpan _staleThreshold;

   public DodaluProjectCatalog()
      : this(DefaultCatalogPath, DefaultStaleThreshold)
   {
   }

   public DodaluProjectCatalog(
      string catalogPath,
      TimeSpan? staleThreshold = null)
   {
      _catalogPath = catalogPath;
      // A null threshold falls back to the two-minute default.
      _staleThreshold = staleThreshold ?? DefaultStaleThreshold;
   }

   public static string DefaultCatalogPath => DodaluLocalState.ProjectCatalogPath;

   public string CatalogPath => _catalogPath;

   public async Task RegisterAsync(
      string instanceId,
      string projectRoot,
      string? displayName = null,
      CancellationToken cancellationToken = default)
   {
      ArgumentException.ThrowIfNullOrWhiteSpace(instanceId);
      ArgumentException.ThrowIfNullOrWhiteSpace(projectRoot);

      // The root is stored as a full path; a blank display name falls back to the folder name, so
      // "/home/u/alpha" is listed as "alpha".
      var fullPath = Path.GetFullPath(projectRoot);
      var name = string.IsNullOrWhiteSpace(displayName)
         ? new DirectoryInfo(fullPath).Name
         : displayName.Trim();

      // The whole read-modify-write runs under the mutex, so two processes registering at once
      // cannot overwrite each other's entries.
      await WithCatalogLockAsync(async () =>
      {
         var state = await ReadAsync(cancellationToken).ConfigureAwait(false);
         // Dropping any entry with the same id, ignoring case, keeps at most one per instance;
         // registering again replaces its root, name and heartbeat.
         state.Entries.RemoveAll(entry => string.Equals(
            entry.InstanceId,
            instanceId,
            StringComparison.OrdinalIgnoreCase));

         state.Entries.Add(new DodaluOpenProjectEntry
         {
            InstanceId = instanceId,
            ProjectRoot = fullPath,
            DisplayName = name,
            LastHeartbeatUtc = DateTimeOffset.UtcNow
         });

         await WriteAsync(state, cancellationToken).ConfigureAwait(false);
      }, cancellationToken).ConfigureAwait(false);
   }

   public async Task HeartbeatAsync(
      string instanceId,
      CancellationToken cancellationToken = default)
   {
      ArgumentException.ThrowIfNullOrWhiteSpace(instanceId);

      await WithCatalogLockAsync(async () =>
      {
         var state = await ReadAsync(cancellationToken).ConfigureAwait(false);
         var entry = state.Entries.FirstOrDefault(candidate => string.Equals(
            candidate.InstanceId,
            instanceId,
            StringComparison.OrdinalIgnoreCase));
         // An unknown id is ignored rather than re-added, so an instance whose entry was removed
         // must register again.
         if (entry is null)
            return;

         entry.LastHeartbeatUtc = DateTimeOffset.UtcNow;
         await WriteAsync(state, cancellationToken).ConfigureAwait(false);
      }, cancellationToken).ConfigureAwait(false);
   }

   public async Task UnregisterAsync(
      string instanceId,
      CancellationToken cancellationToken = default)
   {
      ArgumentException.ThrowIfNullOrWhiteSpace(instanceId);

      await WithCatalogLockAsync(async () =>
      {
         var state = await ReadAsync(cancellationToken).ConfigureAwait(false);
         var removed = state.Entries.RemoveAll(entry => string.Equals(
            entry.InstanceId,
            instanceId,
            StringComparison.OrdinalIgnoreCase));
         // The file is rewritten only when an entry was actually removed.
         if (removed > 0)
            await WriteAsync(state, cancellationToken).ConfigureAwait(false);
      }, cancellationToken).ConfigureAwait(false);
   }

   /// <summary>
   /// Takes no mutex. Stale entries are filtered here but stay in the file; with a two-minute
   /// threshold, an entry last seen 90 seconds ago is listed and one seen 150 seconds ago is not.
   /// Results are sorted by name, then root, ignoring case.
   /// </summary>
   public async Task<IReadOnlyList<DodaluOpenProjectInfo>> ListOpenProjectsAsync(
      CancellationToken cancellationToken = default)
   {
      var now = DateTimeOffset.UtcNow;
      var state = await ReadAsync(cancellationToken).ConfigureAwait(false);
      return state.Entries
         .Where(entry => now - entry.LastHeartbeatUtc <= _staleThreshold)
         .OrderBy(entry => entry.DisplayName, StringComparer.OrdinalIgnoreCase)
         .ThenBy(entry => entry.ProjectRoot, StringComparer.OrdinalIgnoreCase)
         .Select(entry => new DodaluOpenProjectInfo(
            entry.InstanceId,
            entry.ProjectRoot,
            entry.DisplayName,
            entry.LastHeartbeatUtc))
         .ToList();
   }

   private async Task<DodaluProjectCatalogState> ReadAsync(CancellationToken cancellationToken)
   {
      return await RetryFileOperationAsync(async () =>
      {
         // A missing catalog reads as empty, so the first registration creates the file.
         if (!File.Exists(_catalogPath))
            return new DodaluProjectCatalogState();

         // Sharing ReadWrite and Delete lets another process swap in a new catalog while this
         // stream is still open.
         await using var stream = new FileStream(
            _catalogPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
         var state = await JsonSerializer
            .DeserializeAsync<DodaluProjectCatalogState>(
               stream,
               JsonOptions,
               cancellationToken)
            .ConfigureAwait(false);
         // A JSON null literal also yields an empty state; malformed JSON throws JsonException,
         // which is not retried.
         return state ?? new DodaluProjectCatalogState();
      }, cancellationToken).ConfigureAwait(false);
   }

   private async Task WriteAsync(
      DodaluProjectCatalogState state,
      CancellationToken cancellationToken)
   {
      Directory.CreateDirectory(Path.GetDirectoryName(_catalogPath)!);
      // The process id and a GUID keep temp names unique across processes and calls, and the temp
      // file sits beside the catalog for the swap.
      var tempPath =
         $"{_catalogPath}.{Environment.ProcessId}.{Guid.NewGuid():N}.tmp";
      try
      {
         // CreateNew refuses an existing name, and the inner using closes the stream before the
         // swap needs the file.
         await using (var stream = new FileStream(
            tempPath,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None))
         {
            await JsonSerializer
               .SerializeAsync(
                  stream,
                  state,
                  JsonOptions,
                  cancellationToken)
               .ConfigureAwait(false);
         }

         await RetryFileOperationAsync(() =>
         {
            // Replace is used when the catalog exists and Move for the first write; null asks for
            // no backup copy.
            if (File.Exists(_catalogPath))
               File.Replace(tempPath, _catalogPath, null);
            else
               File.Move(tempPath, _catalogPath);
            return Task.CompletedTask;
         }, cancellationToken).ConfigureAwait(false);
      }
      finally
      {
         // After a successful swap the temp file is gone and this does nothing; after a failure it
         // removes the leftover.
         DeleteFileIfPresent(tempPath);
      }
   }

   private async Task WithCatalogLockAsync(
      Func<Task> action,
      CancellationToken cancellationToken)
   {
      // Mutex ownership belongs to a thread, so waiting, running the action and releasing all
      // happen on one pool thread; the token only stops the work if it has not yet started.
      await Task.Run(() =>
      {
         using var mutex = new Mutex(false, GetMutexName(_catalogPath));
         var locked = false;
         try
         {
            try
            {
               locked = mutex.WaitOne(CatalogLockTimeout);
            }
            catch (AbandonedMutexException)
            {
               // An abandoned mutex still passes ownership to this thread, so the work proceeds.
               locked = true;
            }

            if (!locked)
            {
               throw new IOException(
                  "Timed out waiting for exclusive access to Dodalu project " +
                  $"catalog '{_catalogPath}'.");
            }

            // Blocking here keeps the release on the thread that acquired the mutex, which
            // ReleaseMutex requires.
            action().ConfigureAwait(false).GetAwaiter().GetResult();
         }
         finally
         {
            // Release only when owned; releasing an unowned mutex throws.
            if (locked)
               mutex.ReleaseMutex();
         }
      }, cancellationToken).ConfigureAwait(false);
   }

   private static async Task<T> RetryFileOperationAsync<T>(
      Func<Task<T>> operation,
      CancellationToken cancellationToken)
   {
      for (var attempt = 1; ; attempt++)
      {
         try
         {
            return await operation().ConfigureAwait(false);
         }
         catch (Exception ex) when (
            IsTransientFileException(ex) &&
            attempt < MaxFileAttempts)
         {
            // Cancellation during the delay ends the retries with an exception.
            await Task.Delay(FileRetryDelay, cancellationToken)
               .ConfigureAwait(false);
         }
      }
   }

   /// <summary>
   /// Wraps a void operation so both kinds of call share one retry loop.
   /// </summary>
   private static async Task RetryFileOperationAsync(
      Func<Task> operation,
      CancellationToken cancellationToken)
   {
      await RetryFileOperationAsync(async () =>
      {
         await operation().ConfigureAwait(false);
         return true;
      }, cancellationToken).ConfigureAwait(false);
   }

   private static bool IsTransientFileException(Exception ex)
   {
      // File-in-use and access-denied errors both count as transient.
      return ex is IOException or UnauthorizedAccessException;
   }

   private static string GetMutexName(string catalogPath)
   {
      // Upper-casing makes paths that differ only in case share one mutex, and hashing gives a
      // fixed-length name without path separators.
      var fullPath = Path.GetFullPath(catalogPath).ToUpperInvariant();
      var bytes = Encoding.UTF8.GetBytes(fullPath);
      var hash = SHA256.HashData(bytes);
      return @"Local\VelmeRex.Dodalu.ProjectCatalog." +
             Convert.ToHexString(hash);
   }

   /// <summary>
   /// Best-effort cleanup: IO and access errors are swallowed.
   /// </summary>
   private static void DeleteFileIfPresent(string path)
   {
      try
      {
         if (File.Exists(path))
            File.Delete(path);
      }
      catch (IOException)
      {
      }
      catch (UnauthorizedAccessException)
      {
      }
   }
}

public sealed class DodaluProjectCatalogState
{
   public List<DodaluOpenProjectEntry> Entries { get; set; } = [];
}

public sealed class DodaluOpenProjectEntry
{
   public string InstanceId { get; set; } = "";
   public string ProjectRoot { get; set; } = "";
   public string DisplayName { get; set; } = "";
   public DateTimeOffset LastHeartbeatUtc { get; set; }
}

public sealed record DodaluOpenProjectInfo(
   string InstanceId,
   string ProjectRoot,
   string DisplayName,
   DateTimeOffset LastHeartbeatUtc);
