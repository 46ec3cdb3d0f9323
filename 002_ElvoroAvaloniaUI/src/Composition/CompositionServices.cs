/*
 * Holds the UI composition helpers for status toasts, delete undo, Save As asset path rebinding
 * and unpublished SQLite project candidates. StatusNotificationService shows at most three toasts
 * at once and queues the rest; each visible toast gets a ToastCountdown whose expiry goes through
 * Dismiss, and Dismiss moves the oldest queued toast into the freed slot. DeleteUndoToast uses
 * that service to offer an undo that runs only while the captured delete is still next on the
 * CommandManager undo stack. VerifiedAssetPathRebind and SqliteProjectCandidate are disposable
 * guards: the first restores asset paths unless committed, and the second disposes its store
 * context unless that context has been taken.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Settings;
using Elvoro.Persistence.Assets;
using Elvoro.Persistence.ReadableExport;
using Elvoro.Persistence.Sqlite;

namespace Elvoro.AvaloniaUI.Composition;

internal sealed record PendingDomainAsset(
    ImageAsset Asset,
    string OldPath,
    PendingAssetPublication Publication);

internal sealed record ReadableExportPreparation(
    ProjectStoreSaveResult SaveResult,
    ReadableExportPackage Package);

public sealed class StatusToast
{
    public StatusToast(
        Guid id,
        string message,
        bool isWarning,
        string? actionLabel,
        Action? action)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        Id = id;
        Message = message;
        IsWarning = isWarning;
        ActionLabel = actionLabel;
        Action = action;
    }

    public Guid Id { get; }

    public string Message { get; }

    public bool IsWarning { get; }

    public string? ActionLabel { get; }

    public Action? Action { get; }

    /// <summary>
    /// Both parts are needed; a label with no callback, or a callback with no label, shows no
    /// action.
    /// </summary>
    public bool HasAction => ActionLabel is not null && Action is not null;

    /// <summary>A warning carries the accent bar at its leading edge; a plain notice does not.</summary>
    public bool HasAccent => IsWarning;
}

/// <summary>
/// Offers an undo action after a delete, applied only while that delete is still
/// the latest undoable change.
/// </summary>
internal static class DeleteUndoToast
{
    public static void Show(
        IStatusNotificationService status,
        CommandManager manager,
        string message,
        Action onUndone)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        ArgumentNullException.ThrowIfNull(onUndone);
        // The arguments are checked before this early return, so a blank message throws even when
        // there is no status service.
        if (status is null)
            return;

        // Records which undo step the delete created, for comparison when the toast's action is
        // clicked.
        var deleteSequence = manager.NextUndoSequence;
        // With nothing on the undo stack no toast is shown, so the message is not shown either.
        if (deleteSequence is null)
            return;

        status.Notify(message, "Undo", () =>
        {
            // Compared when the toast is clicked, not when it is shown, so any edit made in
            // between blocks this undo.
            if (manager.NextUndoSequence == deleteSequence)
            {
                manager.Undo();
                onUndone();
                return;
            }

            // interleaved edits made this restore unsafe; surface the issue
            // rather than replaying undo past those newer changes.
            status.Warn("That delete is no longer the latest change. Use Ctrl+Z history instead.");
        });
    }
}

/// <summary>
/// In-app status stack with optional action, auto-dismiss that can be paused,
/// and a cap on the number of visible toasts. Overflow waits in a queue until
/// visible cards clear.
/// </summary>
public sealed class StatusNotificationService : IStatusNotificationService
{
    public const int MaxVisibleToasts = 3;
    public static readonly TimeSpan AutoDismissDuration = TimeSpan.FromSeconds(4);

    /// <summary>
    /// Backs the public Toasts view; its count is kept at or below MaxVisibleToasts.
    /// </summary>
    private readonly ObservableCollection<StatusToast> _visibleToasts = new();
    /// <summary>
    /// Overflow in arrival order; queued toasts have no countdown until promoted.
    /// </summary>
    private readonly Queue<StatusToast> _pendingToasts = new();
    /// <summary>
    /// Holds entries only for visible toasts, keyed by toast Id.
    /// </summary>
    private readonly Dictionary<Guid, ToastCountdown> _countdowns = new();

    public StatusNotificationService()
    {
        // The read-only wrapper tracks later changes to the visible collection, so bindings to
        // Toasts stay current.
        Toasts = new ReadOnlyObservableCollection<StatusToast>(_visibleToasts);
    }

    public ReadOnlyObservableCollection<StatusToast> Toasts { get; }

    public void Notify(string message)
    {
        Show(message, false, null, null);
    }

    public void Notify(string message, string actionLabel, Action action)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(actionLabel);
        ArgumentNullException.ThrowIfNull(action);
        Show(message, false, actionLabel, action);
    }

    public void Warn(string message)
    {
        Show(message, true, null, null);
    }

    public void Dismiss(Guid toastId)
    {
        RunOnUi(() =>
        {
            // Stops the timer before removal so a later tick cannot dismiss this toast a second
            // time.
            if (_countdowns.Remove(toastId, out var countdown))
                countdown.Stop();

            var visibleIndex = IndexOfVisible(toastId);
            if (visibleIndex >= 0)
            {
                _visibleToasts.RemoveAt(visibleIndex);
                // With 3 visible and 2 queued, dismissing one visible toast shows the oldest
                // queued toast and starts its full 4-second countdown.
                PromotePendingIfRoom();
            }
            else
            {
                // An Id that is not visible may still be queued; an unknown Id changes nothing.
                RemoveFromPending(toastId);
            }
        });
    }

    public void DismissAll()
    {
        RunOnUi(() =>
        {
            // Nothing is promoted afterwards because the queue is cleared too.
            foreach (var countdown in _countdowns.Values)
                countdown.Stop();
            _countdowns.Clear();
            _visibleToasts.Clear();
            _pendingToasts.Clear();
        });
    }

    public void PauseAutoDismiss(Guid toastId)
    {
        RunOnUi(() =>
        {
            // Only visible toasts have countdowns, so pausing a queued or dismissed toast does
            // nothing.
            if (_countdowns.TryGetValue(toastId, out var countdown))
                countdown.Pause();
        });
    }

    public void ResumeAutoDismiss(Guid toastId)
    {
        RunOnUi(() =>
        {
            if (_countdowns.TryGetValue(toastId, out var countdown))
                countdown.Resume();
        });
    }

    private void Show(string message, bool isWarning, string? actionLabel, Action? action)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(message);

        // The toast and its Id are created on the calling thread; only the collection change is
        // marshalled.
        var toast = new StatusToast(
            Guid.NewGuid(),
            message,
            isWarning,
            actionLabel,
            action);

        RunOnUi(() =>
        {
            // The capacity check runs on the UI thread, so toasts posted from several threads
            // cannot push the count past the cap.
            if (_visibleToasts.Count < MaxVisibleToasts)
            {
                MakeVisible(toast);
            }
            else
            {
                _pendingToasts.Enqueue(toast);
            }
        });
    }

    private void MakeVisible(StatusToast toast)
    {
        _visibleToasts.Add(toast);
        // Expiry goes through Dismiss so it follows the same removal and promotion path as a user
        // closing the toast.
        var countdown = new ToastCountdown(AutoDismissDuration, () => Dismiss(toast.Id));
        _countdowns[toast.Id] = countdown;
        countdown.Start();
    }

    private void PromotePendingIfRoom()
    {
        if (_visibleToasts.Count >= MaxVisibleToasts || _pendingToasts.Count == 0)
            return;

        MakeVisible(_pendingToasts.Dequeue());
    }

    private void RemoveFromPending(Guid toastId)
    {
        if (_pendingToasts.Count == 0)
            return;

        // Queue has no remove-by-key, so the queue is rebuilt without the matching toast while
        // keeping the order of the others.
        var kept = new Queue<StatusToast>(_pendingToasts.Count);
        foreach (var toast in _pendingToasts)
        {
            if (toast.Id != toastId)
                kept.Enqueue(toast);
        }

        _pendingToasts.Clear();
        foreach (var toast in kept)
            _pendingToasts.Enqueue(toast);
    }

    private int IndexOfVisible(Guid toastId)
    {
        for (var i = 0; i < _visibleToasts.Count; i++)
        {
            if (_visibleToasts[i].Id == toastId)
                return i;
        }

        return -1;
    }

    private static void RunOnUi(Action mutation)
    {
        // Mutations run inline on the UI thread; from any other thread they are posted and take
        // effect later, after the caller returns.
        if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
        {
            mutation();
        }
        else
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(mutation);
        }
    }

    /// <summary>
    /// Wraps a DispatcherTimer so a toast's countdown can be paused while it is hovered and resumed
    /// with only the time that was left.
    /// </summary>
    private sealed class ToastCountdown
    {
        private readonly Avalonia.Threading.DispatcherTimer _timer;
        private TimeSpan _remaining;
        /// <summary>
        /// Start of the current running stretch; Pause subtracts the time since this point from
        /// _remaining.
        /// </summary>
        private DateTime _lastStartedUtc;
        private bool _isPaused;

        internal ToastCountdown(TimeSpan duration, Action onElapsed)
        {
            _remaining = duration;
            _timer = new Avalonia.Threading.DispatcherTimer { Interval = duration };
            // Stopping inside Tick makes the repeating DispatcherTimer fire once.
            _timer.Tick += (_, _) =>
            {
                _timer.Stop();
                onElapsed();
            };
        }

        internal void Start()
        {
            _lastStartedUtc = DateTime.UtcNow;
            _timer.Start();
        }

        internal void Pause()
        {
            if (_isPaused)
                return;

            _isPaused = true;
            _timer.Stop();
            // A 4-second countdown paused 1.5 seconds after starting keeps 2.5 seconds; pausing
            // again after resuming for 1 second leaves 1.5 seconds.
            var elapsed = DateTime.UtcNow - _lastStartedUtc;
            _remaining = _remaining - elapsed;
            // Clamped so a pause arriving after the interval has run out cannot leave a negative
            // remainder.
            if (_remaining < TimeSpan.Zero)
                _remaining = TimeSpan.Zero;
        }

        internal void Resume()
        {
            if (!_isPaused)
                return;

            _isPaused = false;
            _lastStartedUtc = DateTime.UtcNow;
            // A remainder of zero resumes with 1 millisecond, so the toast dismisses almost at
            // once instead of getting a zero interval.
            _timer.Interval = _remaining > MinimumResumeInterval
                ? _remaining
                : MinimumResumeInterval;
            _timer.Start();
        }

        internal void Stop() => _timer.Stop();
    }

    private static readonly TimeSpan MinimumResumeInterval = TimeSpan.FromMilliseconds(1);
}

/// <summary>
/// Rebinds image asset paths for Save As as one transaction: every asset must
/// still hold its expected old path, and applied paths are rolled back unless
/// the transaction is committed.
/// </summary>
internal sealed class VerifiedAssetPathRebind : IDisposable
{
    private readonly IMutationEvents _mutationEvents;
    /// <summary>
    /// Applied in list order and restored in reverse order.
    /// </summary>
    private readonly IReadOnlyList<PathChange> _changes;
    private readonly Action<PathChange> _retireCommittedIntake;
    private bool _applied;
    private bool _committed;

    internal VerifiedAssetPathRebind(
        IMutationEvents mutationEvents,
        IReadOnlyList<PathChange> changes,
        Action<PathChange>? retireCommittedIntake = null)
    {
        _mutationEvents = mutationEvents ?? throw new ArgumentNullException(nameof(mutationEvents));
        _changes = changes ?? throw new ArgumentNullException(nameof(changes));
        // Runs for each change only on Commit; when omitted, Commit just marks the transaction as
        // committed.
        _retireCommittedIntake = retireCommittedIntake ?? (_ => { });
    }

    internal void Apply()
    {
        if (_committed)
            throw new InvalidOperationException("A committed asset path transaction cannot be applied again.");
        // A second Apply with no Commit in between changes nothing.
        if (_applied)
            return;
        // Every asset is checked before any path is written, so a mismatch leaves all paths
        // untouched; the comparison is ordinal and case-sensitive.
        if (_changes.Any(change => !string.Equals(change.Asset.LocalPath, change.OldPath, StringComparison.Ordinal)))
            throw new InvalidOperationException("An image asset path changed while Save As was installing.");

        // Counts completed writes so a failure restores only those. If the third of five setters
        // throws, appliedCount is 2 and entries 1 then 0 are restored before the exception is
        // rethrown.
        var appliedCount = 0;
        try
        {
            foreach (var change in _changes)
            {
                change.Asset.LocalPath = change.NewPath;
                appliedCount++;
            }
            _applied = true;
        }
        catch
        {
            for (var index = appliedCount - 1; index >= 0; index--)
                _changes[index].Asset.LocalPath = _changes[index].OldPath;
            throw;
        }
    }

    internal void Commit()
    {
        if (!_applied)
            throw new InvalidOperationException("Asset paths must be applied before commit.");
        // Once committed, Rollback and Dispose leave the new paths in place.
        _committed = true;
        foreach (var change in _changes)
            _retireCommittedIntake(change);
    }

    internal void Rollback()
    {
        // Skips when never applied, so Dispose in a using block is harmless after an Apply that
        // threw.
        if (_committed || !_applied)
            return;

        for (var index = _changes.Count - 1; index >= 0; index--)
            _changes[index].Asset.LocalPath = _changes[index].OldPath;
        _applied = false;
    }

    public void Dispose() => Rollback();

    internal sealed class PathChange
    {
        public PathChange(ImageAsset asset, string oldPath, string newPath)
        {
            Asset = asset;
            OldPath = oldPath;
            NewPath = newPath;
        }

        internal ImageAsset Asset { get; }
        internal string OldPath { get; }
        internal string NewPath { get; }
    }
}
/// <summary>
/// An unpublished document-store context and its project. The context remains owned
/// here until it is taken once through <see cref="TakeContext"/>; disposing the
/// candidate before that disposes the context and the project's mutation events.
/// </summary>
internal sealed class SqliteProjectCandidate : IDisposable
{
    /// <summary>
    /// Null once the context has been taken or the candidate disposed; both paths swap it out
    /// atomically.
    /// </summary>
    private ProjectSqliteStoreContext? _context;

    internal SqliteProjectCandidate(
        ProjectManager project,
        ProjectSqliteStoreContext context,
        bool isRootless,
        ProjectSqliteStoreContext? ownershipSource = null)
    {
        Project = project ?? throw new ArgumentNullException(nameof(project));
        _context = context ?? throw new ArgumentNullException(nameof(context));
        IsRootless = isRootless;
        OwnershipSource = ownershipSource;
    }

    internal ProjectManager Project { get; }
    internal bool IsRootless { get; }
    internal ProjectSqliteStoreContext? OwnershipSource { get; }
    /// <summary>
    /// Throws after TakeContext as well as after disposal, because both clear the field.
    /// </summary>
    internal string RootPath => (_context ?? throw new ObjectDisposedException(nameof(SqliteProjectCandidate))).RootPath;

    /// <summary>
    /// The atomic swap hands the context to exactly one caller even if several threads try; each
    /// later call throws.
    /// </summary>
    internal ProjectSqliteStoreContext TakeContext() =>
        Interlocked.Exchange(ref _context, null)
        ?? throw new InvalidOperationException("The candidate store context has already been transferred.");

    public void Dispose()
    {
        // After a successful TakeContext this finds null, so disposing the candidate leaves the
        // taken context and the project's mutation events alone.
        var context = Interlocked.Exchange(ref _context, null);
        if (context is null)
            return;

        context.Dispose();
        // Mutation events are disposed only when their implementation is disposable.
        if (Project.MutationEvents is IDisposable disposableEvents)
            disposableEvents.Dispose();
    }
}
