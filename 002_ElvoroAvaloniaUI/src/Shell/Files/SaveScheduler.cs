using System;
using System.Threading.Tasks;
using Avalonia.Threading;
using Microsoft.Extensions.Logging;
using Elvoro.AvaloniaUI.Diagnostics;

namespace Elvoro.AvaloniaUI.Shell.Files;

/// <summary>
/// A simple Poke/Suspend/Resume controller managing an Avalonia.Threading.DispatcherTimer.
/// It debounces rapid Poke events, allowing the DispatcherTimer to fire.
/// If the timer fires while a save is running, the scheduler loops and runs the save again,
/// ensuring the latest state is always saved and the never-concurrent save contract
/// holds: at most one save runs at a time, and a Poke made while a save is
/// in flight is honored by a follow-up save. Lifecycle gates are explicit: Suspended
/// advances no Poke or deferred backup, Resume makes both eligible, and Disposed cancels
/// everything permanently.
/// </summary>
public sealed class SaveScheduler : IDisposable
{
    public SaveSchedulerLifecycle Lifecycle { get; private set; }

    private static readonly ILogger<SaveScheduler> Log = AppLogging.CreateLoggerSafe<SaveScheduler>();

    private readonly Func<Task> _save;
    private readonly Func<Task<bool>>? _backup;
    private readonly DispatcherTimer? _backupTimer;
    private readonly DispatcherTimer _timer;
    private bool _isSaving;
    private bool _requestedWhileSaving;
    private ulong _backupRequestVersion;
    private ulong _completedBackupVersion;
    private Task _activeSave = Task.CompletedTask;

    public SaveScheduler(
        Func<Task> save,
        TimeSpan debounce,
        Func<Task<bool>>? backup = null,
        TimeSpan? backupInterval = default,
        bool startSuspended = false)
    {
        _save = save;

        _timer = new DispatcherTimer { Interval = debounce };
        _timer.Tick += OnTick;

        _backup = backup;
        if (backup is not null)
        {
            _backupTimer = new DispatcherTimer
            {
                Interval = backupInterval ?? throw new ArgumentNullException(nameof(backupInterval))
            };
            _backupTimer.Tick += OnBackupTick;
            // A scheduler that starts suspended leaves the backup timer stopped until Resume
            // starts it.
            if (!startSuspended)
            {
                _backupTimer.Start();
            }
        }

        // The default lifecycle value is kept otherwise, so this is assumed to be the Active
        // state.
        if (startSuspended)
        {
            Lifecycle = SaveSchedulerLifecycle.Suspended;
        }
    }

    public void Poke()
    {
        if (Lifecycle != SaveSchedulerLifecycle.Active)
        {
            return;
        }

        // Every accepted change bumps the backup version so the next backup tick knows there is
        // new state.
        _backupRequestVersion++;

        if (_isSaving)
        {
            // Restarting the timer mid-save would not run a second save, so the loop is told to go
            // again instead.
            _requestedWhileSaving = true;
            return;
        }

        // Stop then Start restarts the debounce window, so bursts of Pokes lead to one save after
        // the last one.
        _timer.Stop();
        _timer.Start();
    }

    public void Suspend()
    {
        if (Lifecycle != SaveSchedulerLifecycle.Active)
        {
            return;
        }

        Lifecycle = SaveSchedulerLifecycle.Suspended;
        // A follow-up request is dropped on suspend; Resume alone does not trigger a save.
        _requestedWhileSaving = false;
        _timer.Stop();
        _backupTimer?.Stop();
    }

    public void Resume()
    {
        if (Lifecycle == SaveSchedulerLifecycle.Suspended)
        {
            Lifecycle = SaveSchedulerLifecycle.Active;
            _backupTimer?.Start();
        }
    }

    private async void OnTick(object? sender, EventArgs e)
    {
        try
        {
            await RunNowAsync();
        }
        catch (Exception ex)
        {
            Log.LogError("Debounced save tick failed ({ExceptionType})", ex.GetType().Name);
        }
    }

    /// <summary>
    /// Runs one scheduled save pass: stops the debounce timer so a Poke made while
    /// the save is in flight re-triggers afterwards, then executes the save. When a
    /// Poke landed while a save was already running, the execution loops instead of
    /// waiting for the timer, keeping latest-wins ordering tight.
    /// </summary>
    internal Task RunNowAsync()
    {
        // Stopping first keeps a tick from firing again while this pass runs.
        _timer.Stop();

        if (Lifecycle != SaveSchedulerLifecycle.Active)
        {
            return Task.CompletedTask;
        }

        if (_isSaving)
        {
            _requestedWhileSaving = true;
            // Callers arriving during a save share the running loop's task, which also covers the
            // follow-up pass.
            return _activeSave;
        }

        _activeSave = RunSaveLoopAsync();
        return _activeSave;
    }

    private async Task RunSaveLoopAsync()
    {
        _isSaving = true;
        try
        {
            do
            {
                // Cleared before the save starts, so a Poke during the save sets it again and gets
                // a later pass.
                _requestedWhileSaving = false;
                // A suspend during the previous pass ends the loop before another save starts.
                if (Lifecycle != SaveSchedulerLifecycle.Active)
                {
                    break;
                }

                try
                {
                    await _save();
                }
                catch (Exception ex)
                {
                    Log.LogError("Scheduled save failed ({ExceptionType})", ex.GetType().Name);
                }
            }
            while (Lifecycle == SaveSchedulerLifecycle.Active && _requestedWhileSaving);
        }
        finally
        {
            // Reset in finally so a failed save never leaves the scheduler stuck saving.
            _isSaving = false;
        }
    }

    internal async Task SuspendAndDrainAsync()
    {
        Suspend();
        // Waits for an in-flight save to finish; after Suspend the loop does not start another
        // pass.
        await _activeSave;
    }

    internal async Task<bool> TryBackupNowAsync()
    {
        // The version is read before the backup runs, so changes made during it stay pending.
        // Example: request 5 backed up marks 5, and a Poke during it leaves 6 pending.
        ulong requestedVersion = _backupRequestVersion;
        // No backup when nothing changed since the last successful one.
        if (Lifecycle != SaveSchedulerLifecycle.Active || requestedVersion == _completedBackupVersion || _backup is null)
        {
            return false;
        }

        bool backedUp = await _backup();
        // A failed backup leaves the version unmarked so the next tick tries again.
        if (backedUp)
        {
            _completedBackupVersion = requestedVersion;
        }

        return backedUp;
    }

    private async void OnBackupTick(object? sender, EventArgs e)
    {
        try
        {
            await TryBackupNowAsync();
        }
        catch (Exception ex)
        {
            Log.LogError("Periodic backup tick failed ({ExceptionType})", ex.GetType().Name);
        }
    }

    public void Dispose()
    {
        if (Lifecycle == SaveSchedulerLifecycle.Disposed)
        {
            return;
        }

        // Setting Disposed first makes every later Poke, Resume or pending loop pass stop, since
        // none accept this state.
        Lifecycle = SaveSchedulerLifecycle.Disposed;
        _requestedWhileSaving = false;
        _timer.Stop();
        _timer.Tick -= OnTick;

        if (_backupTimer is not null)
        {
            _backupTimer.Stop();
            _backupTimer.Tick -= OnBackupTick;
        }
    }
}
