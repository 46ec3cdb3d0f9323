/*
 * Sets the color of listed snippets and restores their earlier colors on undo. ValidateAdmission
 * records each snippet's current color, which HasWork and DoUndo then read, so admission has to
 * run before either. DoExecute applies the changes in list order, so if one id appears twice the
 * later color is the one left in place. The shadow deep-clones the manager once, when it is
 * created.
 */
using Elvoro.AppDomain.Corkboard;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Support.Properties;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Commands.AppDomain.Shared;

namespace Elvoro.Commands.AppDomain.Snippets;

public class SnippetRecolorCommand : Command
{
    private Func<CorkboardManager> _resolveManager;
    private IReadOnlyList<(Guid SnippetId, ItemColor Color)> _changes;
    /// <summary>
    /// Keyed by snippet id, so a repeated id keeps a single original, the color it had before
    /// execution.
    /// </summary>
    private readonly Dictionary<Guid, ItemColor> _originalColors = new();

    public SnippetRecolorCommand(Func<CorkboardManager> resolveManager, IReadOnlyList<(Guid SnippetId, ItemColor Color)> changes)
    {
        _resolveManager = resolveManager;
        _changes = changes;
    }

    public SnippetRecolorCommand(CorkboardManager manager, IReadOnlyList<(Guid SnippetId, ItemColor Color)> changes)
        : this(() => manager, changes)
    {
    }

    /// <summary>
    /// Calls the resolver on every access, including each loop iteration below.
    /// </summary>
    private CorkboardManager Manager => _resolveManager();

    public override ChangeSet DescribeChanges()
        => CommandChangeScope.Describe<Snippet>(ChangeAspects.Metadata);

    protected override void ValidateResolution()
    {
        base.ValidateResolution();

        foreach (var (snippetId, _) in _changes)
            Manager.Snippets.GetById(snippetId);
    }

    protected override void ValidateAdmission()
    {
        base.ValidateAdmission();

        // Overwrites earlier entries, so a repeated admission records the colors as they are then.
        foreach (var (snippetId, _) in _changes)
            _originalColors[snippetId] = Manager.Snippets.GetById(snippetId).Color;
    }

    /// <summary>
    /// One differing entry is enough: changes [(A, Red)] with A already Red gives false, and adding
    /// (B, Blue) with B Green gives true.
    /// </summary>
    protected override bool HasWork() => _changes.Any(c => _originalColors[c.SnippetId] != c.Color);

    protected override Command CreateShadowCommand()
    {
        var shadow = _resolveManager().CloneDeep();
        return new SnippetRecolorCommand(() => shadow, _changes);
    }

    protected override void DoExecute()
    {
        foreach (var (snippetId, color) in _changes)
            Manager.Snippets.GetById(snippetId).Color = color;
    }

    protected override void PrepareUndo()
    {
        // Only resolves each listed snippet again before undo; no color is written.
        foreach (var (snippetId, _) in _changes)
            Manager.Snippets.GetById(snippetId);
    }

    protected override void DoUndo()
    {
        foreach (var (snippetId, _) in _changes)
            Manager.Snippets.GetById(snippetId).Color = _originalColors[snippetId];
    }
}
