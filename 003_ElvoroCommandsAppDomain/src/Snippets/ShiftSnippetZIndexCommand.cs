/*
 * Moves one snippet within the corkboard's stacking order and renumbers the ZIndex of every
 * snippet returned by GetAllSnippets to a dense 0..n-1 sequence. ValidateAdmission sorts the
 * snippets by ZIndex, records each original value, moves the target to the position given by
 * ZOrderMath.ComputeDropIndex and stores the planned index per id. DoExecute writes that plan and
 * DoUndo writes the recorded originals back, so admission must run before either.
 */
using Elvoro.AppDomain.Corkboard;
using Elvoro.AppDomain.Workspace;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Structures;
using Elvoro.Commands.AppDomain.Shared;

namespace Elvoro.Commands.AppDomain.Snippets;

public sealed class ShiftSnippetZIndexCommand : Command
{
    private Func<CorkboardManager> _resolve;
    private Guid _snippetId;
    private ZOrderAction _action;
    /// <summary>
    /// Filled in ValidateAdmission; HasWork and DoUndo both read it.
    /// </summary>
    private readonly Dictionary<Guid, long> _originalZIndexes = new();
    private readonly List<(Guid Id, long ZIndex)> _renumbered = new();

    public ShiftSnippetZIndexCommand(Func<CorkboardManager> resolve, Guid snippetId, ZOrderAction action)
    {
        _resolve = resolve;
        _snippetId = snippetId;
        _action = action;
    }

    public override string DisplayLabel => _action switch
    {
        ZOrderAction.BringToFront => "Bring to front",
        ZOrderAction.BringForward => "Bring forward",
        ZOrderAction.SendBackward => "Send backward",
        ZOrderAction.SendToBack => "Send to back",
        _ => "Reorder card"
    };

    public override ChangeSet DescribeChanges()
        => CommandChangeScope.Describe<Snippet>(ChangeAspects.Ordering | ChangeAspects.Structure);

    protected override bool HasWork()
        => _renumbered.Any(entry => entry.ZIndex != _originalZIndexes[entry.Id]);

    protected override Command CreateShadowCommand()
    {
        CorkboardManager? clone = null;
        // The clone is made on the first resolve and then reused, so every step of the shadow
        // works on the same copy.
        return new ShiftSnippetZIndexCommand(() => clone ??= _resolve().CloneDeep(), _snippetId, _action);
    }

    protected override void ValidateResolution()
        => _resolve().Snippets.GetById(_snippetId);

    protected override void ValidateAdmission()
    {
        var manager = _resolve();
        var target = manager.Snippets.GetById(_snippetId);
        var ordered = manager.GetAllSnippets().OrderBy(snippet => snippet.ZIndex).ToList();

        var oldIndex = ordered.IndexOf(target);
        var dropIndex = ZOrderMath.ComputeDropIndex(oldIndex, ordered.Count, _action);

        // Cleared so a repeated admission builds a fresh plan rather than appending to an old one.
        _originalZIndexes.Clear();
        _renumbered.Clear();

        foreach (var snippet in ordered)
            _originalZIndexes[snippet.Id.Value] = snippet.ZIndex;

        ordered.RemoveAt(oldIndex);
        // The list is one shorter after removal, so the drop index is clamped to 0..Count; a value
        // past the end puts the target last.
        ordered.Insert(Math.Clamp(dropIndex, 0, ordered.Count), target);

        // The list position becomes the new ZIndex.
        for (var index = 0; index < ordered.Count; index++)
            _renumbered.Add((ordered[index].Id.Value, index));
    }

    protected override void DoExecute()
    {
        var manager = _resolve();

        foreach (var (id, zIndex) in _renumbered)
            manager.Snippets.GetById(id).ZIndex = zIndex;
    }

    protected override void PrepareUndo()
    {
        var manager = _resolve();

        // Only resolves each renumbered snippet again before undo; nothing is written.
        foreach (var (id, _) in _renumbered)
            manager.Snippets.GetById(id);
    }

    protected override void DoUndo()
    {
        var manager = _resolve();

        foreach (var (id, _) in _renumbered)
            manager.Snippets.GetById(id).ZIndex = _originalZIndexes[id];
    }
}
