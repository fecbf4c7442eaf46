/*
 * Watches a project's dodalu.json and raises StateReloaded on the UI thread with freshly loaded
 * state once changes settle. Each file event calls QueueReload, which cancels any pending debounce
 * and starts a new delayed reload, so a burst of writes yields one load after the last event. The
 * suppression methods push reloads back, and the debounce waits past that window before loading.
 * WatchProject replaces any earlier watcher, while ClearProject and Dispose stop it. _watcherGate
 * guards the debounce source and suppression time that watcher threads share.
 */
using System.IO;
using VelmeRex.Dodalu.App.Services;
using VelmeRex.Dodalu.Core.Models;
using Avalonia.Threading;

namespace VelmeRex.Dodalu.App.Views;

public sealed class ProjectStateWatcherController : IDisposable
{
    private readonly DodaluProjectService _projects;
    private readonly Action<Func<Task>> _scheduleUiWork;
    private readonly TimeSpan _reloadDelay;
    private readonly object _watcherGate = new();
    private FileSystemWatcher? _stateWatcher;
    private CancellationTokenSource? _reloadDebounce;
    private DateTimeOffset _suppressReloadsUntil = DateTimeOffset.MinValue;
    private bool _disposed;

    /// <summary>
    /// The default constructor posts work to the Avalonia UI dispatcher with a 150 ms debounce; the
    /// other constructor lets callers supply both.
    /// </summary>
    public ProjectStateWatcherController(DodaluProjectService projects)
        : this(
            projects,
            work => Dispatcher.UIThread.Post(async () => await work()),
            TimeSpan.FromMilliseconds(150))
    {
    }

    public ProjectStateWatcherController(
        DodaluProjectService projects,
        Action<Func<Task>> scheduleUiWork,
        TimeSpan reloadDelay)
    {
        _projects = projects;
        _scheduleUiWork = scheduleUiWork;
        _reloadDelay = reloadDelay;
    }

    public string? ProjectRoot { get; private set; }

    public event EventHandler<ProjectStateReloadedEventArgs>? StateReloaded;

    /// <summary>
    /// This only ever extends the window: a later end time replaces the stored one, and an earlier
    /// one is ignored. For example, suppressing for 2 s and then for 1 s keeps the 2 s end. Zero or
    /// negative durations do nothing.
    /// </summary>
    public void SuppressReloadsFor(TimeSpan duration)
    {
        if (duration <= TimeSpan.Zero)
            return;

        var untilUtc = DateTimeOffset.UtcNow.Add(duration);
        lock (_watcherGate)
        {
            if (untilUtc > _suppressReloadsUntil)
                _suppressReloadsUntil = untilUtc;
        }
    }

    /// <summary>
    /// Unlike SuppressReloadsFor, this sets the end time outright, so passing a past time lifts
    /// suppression at once.
    /// </summary>
    public void SuppressReloadsUntil(DateTimeOffset untilUtc)
    {
        lock (_watcherGate)
        {
            _suppressReloadsUntil = untilUtc;
        }
    }

    public void WatchProject(string projectRoot)
    {
        ThrowIfDisposed();
        StopWatching();
        // The root is recorded even when the folder does not exist, so ReloadCurrentProjectAsync
        // can still try it, but no watcher is created.
        ProjectRoot = projectRoot;
        if (!Directory.Exists(projectRoot))
            return;

        var watcher = new FileSystemWatcher(projectRoot, "dodalu.json")
        {
            NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.Size
        };
        FileSystemEventHandler queueReload = (_, _) => QueueReload();
        RenamedEventHandler queueRename = (_, _) => QueueReload();
        watcher.Changed += queueReload;
        watcher.Created += queueReload;
        watcher.Renamed += queueRename;
        watcher.EnableRaisingEvents = true;
        _stateWatcher = watcher;
    }

    public void ClearProject()
    {
        StopWatching();
        ProjectRoot = null;
    }

    public async Task ReloadCurrentProjectAsync()
    {
        var projectRoot = ProjectRoot;
        if (_disposed || string.IsNullOrWhiteSpace(projectRoot))
            return;

        // Load failures are swallowed, so no event is raised and subscribers keep the state they
        // last received.
        try
        {
            var state = await _projects.LoadStateAsync(projectRoot);
            _scheduleUiWork(async () =>
            {
                // The event is dropped if the project changed or the controller was disposed while
                // loading; roots are compared ignoring case.
                if (_disposed || !string.Equals(ProjectRoot, projectRoot, StringComparison.OrdinalIgnoreCase))
                    return;

                StateReloaded?.Invoke(this, new ProjectStateReloadedEventArgs(projectRoot, state));
                await Task.CompletedTask;
            });
        }
        catch
        {
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        StopWatching();
    }

    private void QueueReload()
    {
        if (_disposed)
            return;

        CancellationToken token;
        lock (_watcherGate)
        {
            // Cancelling the previous token makes its pending delay throw
            // OperationCanceledException, so only the newest call reaches the reload.
            _reloadDebounce?.Cancel();
            _reloadDebounce?.Dispose();
            _reloadDebounce = new CancellationTokenSource();
            token = _reloadDebounce.Token;
        }

        // This runs fire-and-forget; cancellation is caught inside DebouncedReloadAsync.
        _ = DebouncedReloadAsync(token);
    }

    private async Task DebouncedReloadAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (true)
            {
                TimeSpan delay;
                lock (_watcherGate)
                {
                    // Example: with a 150 ms delay and suppression ending in 400 ms, the wait is
                    // 550 ms. If suppression was extended during the wait, the loop waits again.
                    var suppressedFor = _suppressReloadsUntil - DateTimeOffset.UtcNow;
                    delay = suppressedFor > TimeSpan.Zero
                        ? suppressedFor + _reloadDelay
                        : _reloadDelay;
                }

                await Task.Delay(delay, cancellationToken);
                lock (_watcherGate)
                {
                    if (DateTimeOffset.UtcNow >= _suppressReloadsUntil)
                        break;
                }
            }

            await ReloadCurrentProjectAsync();
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void StopWatching()
    {
        lock (_watcherGate)
        {
            _reloadDebounce?.Cancel();
            _reloadDebounce?.Dispose();
            _reloadDebounce = null;
        }

        // The watcher is disposed outside the lock, after any pending debounce has been cancelled.
        _stateWatcher?.Dispose();
        _stateWatcher = null;
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
    }
}

public sealed class ProjectStateReloadedEventArgs : EventArgs
{
    public ProjectStateReloadedEventArgs(string projectRoot, DodaluState state)
    {
        ProjectRoot = projectRoot;
        State = state;
    }

    public string ProjectRoot { get; }
    public DodaluState State { get; }
}
