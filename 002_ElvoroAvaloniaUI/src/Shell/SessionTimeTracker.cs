using Avalonia.Threading;
using CommunityToolkit.Mvvm.Messaging;
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.Analysis;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Settings;
using Elvoro.AppDomain.Usage;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AppDomain.Workspace.Support.Enums;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;
using Elvoro.VisualCore.Text;

namespace Elvoro.AvaloniaUI.Shell;

/*
 * Produces the measured per-day usage counters — active minutes, scene
 * status transitions, per-status scene counts, the draft word count and the
 * review warning count — and stores them in the project's UsageHistory.
 *
 * Active-minutes counting: a 30-second tick timer credits its interval while
 * the window is active and has had input within the last 3 minutes.
 *
 * Transition detection: mutations raised through the mutation events
 * coalesce into a short debounce that diffs the live scene statuses against
 * a per-scene baseline, so a drag through several statuses records only the
 * change to each scene's final status.
 *
 * Warning count: the review findings count, re-evaluated on the next tick
 * after a mutation, and always at local-day change.
 */
public sealed class SessionTimeTracker : IDisposable
{
    /// <summary>
    /// Each tick credits the whole interval, so active time grows in 30-second steps: ten
    /// qualifying ticks add 300 seconds.
    /// </summary>
    private static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Input older than this stops the crediting; a tick 2m59s after the last input still counts,
    /// one at 3m00s does not.
    /// </summary>
    private static readonly TimeSpan IdleThreshold = TimeSpan.FromMinutes(3);
    private static readonly TimeSpan StatusDiffDebounce = TimeSpan.FromMilliseconds(300);

    private readonly Action _requestFlush;
    private readonly IMutationEvents _mutationEvents;
    private readonly DispatcherTimer _statusDiffTimer;
    private readonly DispatcherTimer _tickTimer;

    private AnalysisService? _analysis;
    private IDisposable? _mutationSubscription;
    private SessionTrackerLifecycle _lifecycle;
    private ProjectManager? _project;
    private bool _publishingUsageChange;

    /// <summary>
    /// Holds the last recorded status per scene; a transition is charged only when the live status
    /// differs from this entry, which then moves to the live value.
    /// </summary>
    private readonly Dictionary<SceneId, SceneStatus> _statusBaseline = [];
    /// <summary>
    /// Local date, so the day rolls over at local midnight rather than UTC.
    /// </summary>
    private DateOnly _currentDay = DateOnly.FromDateTime(DateTime.Now);
    private DateTime _lastInputUtc = DateTime.UtcNow;
    /// <summary>
    /// Starts true, so the first tick recounts warnings even if no project work has happened yet.
    /// </summary>
    private bool _warningsDirty = true;
    private bool _windowActive = true;

    // A tracker created suspended neither subscribes to mutations nor ticks
    // until Resume is called.
    public SessionTimeTracker(
        Action requestFlush,
        IMutationEvents mutationEvents,
        bool startSuspended = false)
    {
        _requestFlush = requestFlush;
        _mutationEvents = mutationEvents ?? throw new ArgumentNullException(nameof(mutationEvents));

        _tickTimer = new DispatcherTimer { Interval = TickInterval };
        _tickTimer.Tick += OnTick;
        _statusDiffTimer = new DispatcherTimer { Interval = StatusDiffDebounce };
        _statusDiffTimer.Tick += OnStatusDiffTick;
        _lifecycle = startSuspended ? SessionTrackerLifecycle.Suspended : SessionTrackerLifecycle.Active;
        if (!startSuspended)
        {
            _mutationSubscription = SubscribeToMutations();
        }
    }

    internal SessionTrackerLifecycle Lifecycle => _lifecycle;
    internal bool IsStarted => _tickTimer.IsEnabled;

    public void AttachProject(ProjectManager project)
    {
        _project = project;
        _analysis = new AnalysisService(project.LibraryManager);
        // Rebuilt from the new project's scenes so the first diff compares against this project,
        // not the previous one, and no transitions are charged for simply opening it.
        _statusBaseline.Clear();
        foreach (var (id, status) in CurrentStatuses())
        {
            _statusBaseline[id] = status;
        }

        _currentDay = Today();
        SnapshotWarnings(_currentDay);
        SnapshotStatusCounts(_currentDay);
        SnapshotWordCount(_currentDay);
        _warningsDirty = false;
    }

    public void Start()
    {
        if (_lifecycle != SessionTrackerLifecycle.Active)
        {
            return;
        }

        // Resets idleness so a tracker that was suspended for a long time still credits the first
        // tick after it starts again.
        _lastInputUtc = DateTime.UtcNow;
        _tickTimer.Start();
    }

    public void Suspend()
    {
        if (_lifecycle != SessionTrackerLifecycle.Active)
        {
            return;
        }

        _lifecycle = SessionTrackerLifecycle.Suspended;
        _tickTimer.Stop();
        _statusDiffTimer.Stop();
        _mutationSubscription?.Dispose();
        _mutationSubscription = null;
    }

    public void Resume()
    {
        if (_lifecycle != SessionTrackerLifecycle.Suspended)
        {
            return;
        }

        _lifecycle = SessionTrackerLifecycle.Active;
        _mutationSubscription = SubscribeToMutations();
        Start();
    }

    public void Stop()
    {
        if (_lifecycle == SessionTrackerLifecycle.Disposed)
        {
            return;
        }

        _mutationSubscription?.Dispose();
        _mutationSubscription = null;
        _lifecycle = SessionTrackerLifecycle.Disposed;
        _tickTimer.Stop();
        // Handlers are detached so the timers no longer reference this tracker once it is
        // disposed; the Disposed state is final, since Start, Suspend and Resume all check the
        // lifecycle first.
        _tickTimer.Tick -= OnTick;
        _statusDiffTimer.Stop();
        _statusDiffTimer.Tick -= OnStatusDiffTick;
    }

    private IDisposable SubscribeToMutations() =>
        _mutationEvents.Subscribe(MutationInterest.Everything, _ => OnMutated());

    public void Dispose() => Stop();

    public void NotifyUserInput() => _lastInputUtc = DateTime.UtcNow;

    public void NotifyWindowActivated()
    {
        _windowActive = true;

        // Treated as input: returning to the window ends idleness, crediting
        // the time spent here rather than penalizing the very gesture that
        // regains focus.
        _lastInputUtc = DateTime.UtcNow;
    }

    public void NotifyWindowDeactivated() => _windowActive = false;

    private void OnTick(object? sender, EventArgs e)
    {
        if (_project is null)
        {
            return;
        }

        var changed = false;
        var today = Today();
        if (today != _currentDay)
        {
            /*
             * The snapshots run before _currentDay moves, so the elapsed day
             * keeps its final counts.
             */
            changed |= SnapshotWarnings(_currentDay);
            changed |= SnapshotStatusCounts(_currentDay);
            changed |= SnapshotWordCount(_currentDay);
            _currentDay = today;
            _warningsDirty = true;
        }

        if (_warningsDirty)
        {
            // After a rollover this recounts warnings under the new day, so both days hold a
            // count.
            changed |= SnapshotWarnings(today);
            _warningsDirty = false;
        }

        if (_windowActive && DateTime.UtcNow - _lastInputUtc < IdleThreshold)
        {
            // The cast is exact because the interval is a whole number of seconds (30).
            changed |= _project.UsageHistory.AddActiveSeconds(today, (int)TickInterval.TotalSeconds);
        }

        if (changed)
        {
            // The flush persists the project document, which carries
            // UsageHistory.
            _requestFlush();

            // Announce the usage change so views showing usage refresh.
            PublishUsageChange();
        }
    }

    private void OnMutated()
    {
        /*
         * The usage-change announcement this tracker publishes itself must
         * not re-arm the diff, or it would loop through its own debounce.
         */
        if (_publishingUsageChange)
        {
            return;
        }

        _warningsDirty = true;
        // Restarting the timer on every mutation pushes the diff back 300 ms, so a burst of edits
        // leads to a single diff after the last one.
        _statusDiffTimer.Stop();
        _statusDiffTimer.Start();
    }

    private void OnStatusDiffTick(object? sender, EventArgs e)
    {
        // One-shot: stopped at once so it fires again only after the next mutation.
        _statusDiffTimer.Stop();
        if (_project is null)
        {
            return;
        }

        var day = Today();
        var changed = false;
        // Collected during the same pass so pruning sees exactly the scenes that were diffed.
        HashSet<SceneId> liveIds = [];
        foreach (var (id, status) in CurrentStatuses())
        {
            liveIds.Add(id);
            if (_statusBaseline.TryGetValue(id, out var previous))
            {
                if (previous != status)
                {
                    changed |= _project.UsageHistory.RecordTransition(day, previous, status);
                    _statusBaseline[id] = status;
                }
            }
            else
            {
                // A scene seen for the first time gets only a baseline; its first status is not
                // counted as a transition.
                _statusBaseline[id] = status;
            }
        }

        PruneStaleBaseline(_statusBaseline, liveIds);

        changed |= SnapshotStatusCounts(day);
        changed |= SnapshotWordCount(day);
        if (changed)
        {
            _requestFlush();
            PublishUsageChange();
        }
    }

    private void PublishUsageChange()
    {
        // The flag is raised only around this synchronous Publish, so OnMutated skips only the
        // notifications raised by this call.
        _publishingUsageChange = true;
        try
        {
            _mutationEvents.Publish(ChangeSet.Create(
                EntityKinds.Usage,
                ChangeAspects.Everything));
        }
        finally
        {
            _publishingUsageChange = false;
        }
    }

    /*
     * The snapshots return whether the stored value changed, so callers can
     * fold them into a single request flush.
     */
    private bool SnapshotWarnings(DateOnly day)
    {
        if (_project is null || _analysis is null)
        {
            return false;
        }

        var findings = _analysis.ReviewFindings(AnalysisFilter.Unfiltered);
        // The warning count is the number of unfiltered review findings at the time of the
        // snapshot.
        return _project.UsageHistory.SetWarningCount(day, findings.Count);
    }

    private bool SnapshotStatusCounts(DateOnly day)
    {
        if (_project is null)
        {
            return false;
        }

        var outline = 0;
        var draft = 0;
        var revised = 0;
        var done = 0;
        // Every status falls in one of the four buckets, so the counts add up to the number of
        // scenes.
        foreach (var (_, status) in CurrentStatuses())
        {
            switch (status)
            {
                case SceneStatus.Outline:
                    outline++;
                    break;
                case SceneStatus.Draft:
                    draft++;
                    break;
                case SceneStatus.Revised:
                    revised++;
                    break;
                case SceneStatus.Done:
                    done++;
                    break;
            }
        }

        return _project.UsageHistory.SetStatusCounts(day, outline, draft, revised, done);
    }

    private bool SnapshotWordCount(DateOnly day)
    {
        if (_project is null)
        {
            return false;
        }

        var total = 0;
        foreach (var sceneData in CurrentSceneData())
        {
            // Only draft text is counted; with scene data deduplicated by id, a scene shared
            // between workspaces adds its words once.
            total += WordCounter.Count(sceneData.Draft.Text);
        }

        return _project.UsageHistory.SetWordCount(day, total);
    }

    /*
     * Drops baseline entries for scenes that no longer exist. A scene that
     * comes back — restored from the Recycle Bin — is absent from the diff,
     * so its carried-over status is not re-recorded for the day it returns; a
     * transition it exhibited while deleted is not charged once it is back.
     */
    internal static void PruneStaleBaseline(Dictionary<SceneId, SceneStatus> baseline, IReadOnlySet<SceneId> liveIds)
    {
        // Stale ids are collected first because removing keys while enumerating the dictionary
        // would throw; the list is created only when something is stale.
        List<SceneId>? stale = null;
        foreach (var id in baseline.Keys)
        {
            if (!liveIds.Contains(id))
            {
                (stale ??= []).Add(id);
            }
        }

        if (stale is null)
        {
            return;
        }

        foreach (var id in stale)
        {
            baseline.Remove(id);
        }
    }

    private IEnumerable<(SceneId Id, SceneStatus Status)> CurrentStatuses()
    {
        foreach (var sceneData in CurrentSceneData())
        {
            yield return (sceneData.Id, sceneData.Status);
        }
    }

    private IEnumerable<SceneData> CurrentSceneData()
    {
        if (_project is null)
        {
            yield break;
        }

        foreach (var sceneData in _project.Workspaces
                     .SelectMany(entry => entry.Workspace.GetAllScenes())
                     .SelectMany(scene => scene.GetAllSceneData())
                     .DistinctBy(sceneData => sceneData.Id))
        {
            yield return sceneData;
        }
    }

    private static DateOnly Today() => DateOnly.FromDateTime(DateTime.Now);
}
