/*
 * Keeps one bundle per node id, created on first request, holding that node's view state and, once
 * asked for, its undo history. Editors push their view state in through Capture, and histories are
 * built lazily from the shared mutation events. An undo registry, when given, can list every
 * existing history. Pruning drops the bundles whose history belongs to a node outside the retained
 * set.
 */
using System.Text.Json;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Project.Undo;
using Elvoro.AppDomain.Settings;

namespace Elvoro.AvaloniaUI.Library.ViewModels.ViewState;

public sealed class LibraryViewStateStore
{
    private readonly IMutationEvents _mutationEvents;
    private readonly IUndoHistoryRegistry? _undoHistoryRegistry;
    private readonly ProjectQuarantine? _quarantine;
    private readonly Dictionary<Guid, LibraryNodeBundle> _bundles = new();
    public LibraryViewStateStore(
        IMutationEvents mutationEvents,
        IUndoHistoryRegistry? undoHistoryRegistry = null,
        ProjectQuarantine? quarantine = null)
    {
        _mutationEvents = mutationEvents ?? throw new ArgumentNullException(nameof(mutationEvents));
        _undoHistoryRegistry = undoHistoryRegistry;
        _quarantine = quarantine;
        // The lambda reads _bundles on each call, so the registry sees histories added or pruned
        // later; OfType skips bundles without one.
        if (undoHistoryRegistry is not null)
            undoHistoryRegistry.RegisterProvider(() =>
                _bundles.Values.Select(bundle => bundle.History).OfType<CommandManager>().ToList());
    }

    internal LibraryNodeBundle GetOrCreateBundle(Guid nodeId)
    {
        if (!_bundles.TryGetValue(nodeId, out var bundle)) { bundle = new LibraryNodeBundle(); _bundles[nodeId] = bundle; }
        return bundle;
    }

    public EditorViewState GetOrCreate(Guid nodeId) => GetOrCreateBundle(nodeId).State;

    public EditorViewState? TryGet(Guid nodeId) =>
        _bundles.TryGetValue(nodeId, out var bundle) ? bundle.State : null;

    /// <summary>
    /// Pulls an editor's current UI-only state into its node's bundle. Editors that
    /// are not an <see cref="IEditorViewStateOwner"/> are ignored.
    /// </summary>
    public void Capture(object editor)
    {
        if (editor is not IEditorViewStateOwner owner)
            return;

        // Creates the bundle when the owner's id has none, so a capture alone registers the node.
        owner.CaptureViewState(GetOrCreate(owner.Id));
    }


    internal CommandManager GetOrCreateHistory(Guid nodeId)
    {
        LibraryNodeBundle bundle = GetOrCreateBundle(nodeId);
        // Built once and then reused; with no quarantine injected, each history gets its own new
        // ProjectQuarantine.
        return bundle.History ??= new CommandManager(_mutationEvents, _quarantine ?? new ProjectQuarantine());
    }

    /// <summary>The node's history, or null when it has none yet; looks without adding.</summary>
    internal CommandManager? TryGetHistory(Guid nodeId) =>
        _bundles.TryGetValue(nodeId, out var bundle) ? bundle.History : null;

    internal bool HasUnretainedHistory(IReadOnlySet<Guid> retainedSubjectIds)
    {
        ArgumentNullException.ThrowIfNull(retainedSubjectIds);
        // Bundles that never got a history don't count, even when their node is not retained.
        return _bundles.Any(pair => pair.Value.History is not null && !retainedSubjectIds.Contains(pair.Key));
    }

    internal void PruneDeadHistories(IReadOnlySet<Guid> retainedSubjectIds)
    {
        ArgumentNullException.ThrowIfNull(retainedSubjectIds);
        // Keys are copied to a list first because removing during enumeration would throw; the
        // whole bundle, view state included, goes.
        foreach (Guid nodeId in _bundles.Where(pair => pair.Value.History is not null && !retainedSubjectIds.Contains(pair.Key)).Select(pair => pair.Key).ToList())
            _bundles.Remove(nodeId);
    }
}
