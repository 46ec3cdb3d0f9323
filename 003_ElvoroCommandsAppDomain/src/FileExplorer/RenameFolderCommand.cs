/*
 * Renames a folder inside its parent and puts the old name back on undo. Admission resolves both
 * folders and records the current name, which HasWork and DoUndo rely on. It also checks that the
 * folder is still among the parent's items and rejects a name already used there. Do and Undo then
 * only assign the new name or the recorded one through the folder resolver.
 */
using System;
using Elvoro.Commands.AppDomain.Shared;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Contiguous;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Structures.Trees;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.FileExplorer;

/// <summary>
/// Sets <see cref="ExploreFolder{T}.Name"/> on a folder and restores it on undo.
/// Resolver fields capture the parent and the folder; the original name is captured at
/// validation so the undo path can restore it.
/// </summary>
public class RenameFolderCommand<TItem> : Command where TItem : class, IExplore
{
    private readonly Func<ExploreFolder<TItem>> _resolveParent;
    private readonly Func<ExploreFolder<TItem>> _resolveFolder;
    private readonly string _newName;
    private string _originalName;

    public RenameFolderCommand(
        Func<ExploreFolder<TItem>> resolveParent,
        Func<ExploreFolder<TItem>> resolveFolder,
        string newName)
    {
        _resolveParent = resolveParent;
        _resolveFolder = resolveFolder;
        _newName = newName;
        _originalName = string.Empty;
    }

    /// <summary>(Compatibility) Direct-reference ctor that wraps concretes in resolvers.</summary>
    public RenameFolderCommand(
        ExploreFolder<TItem> parent,
        ExploreFolder<TItem> folder,
        string newName)
        : this(() => parent, () => folder, newName) { }

    protected override void ValidateResolution()
    {
        base.ValidateResolution();

        // The results are discarded; calling both resolvers lets a failing lookup surface during
        // resolution.
        _resolveParent();
        _resolveFolder();
    }

    protected override void ValidateAdmission()
    {
        base.ValidateAdmission();

        var folder = _resolveFolder();
        var parent = _resolveParent();

        // The name is recorded before the checks, so the value kept is the one present at
        // admission.
        _originalName = folder.Name;

        if (!parent.Items.Contains(folder.Id.Value))
            throw new HighLevelValidateException($"Folder '{folder.Name}' is no longer a member of folder '{parent.Name}'.");

        // The duplicate check is skipped when the names match ignoring case, so a case-only rename
        // such as 'docs' to 'Docs' passes admission, and HasWork, which compares ordinally, still
        // reports work for it.
        if (!string.Equals(_originalName, _newName, StringComparison.OrdinalIgnoreCase)
            && parent.IsNamePresent(folder, _newName, false))
            throw new HighLevelValidateException($"A folder named '{_newName}' already exists in folder '{parent.Name}'.");
    }

    public override ChangeSet DescribeChanges() =>
        CommandChangeScope.Describe<TItem>(Elvoro.Core.CommandCore.Invalidation.ChangeAspects.Metadata);

    // Same-name rename: nothing to change.
    protected override bool HasWork() =>
        !string.Equals(_originalName, _newName, StringComparison.Ordinal);

    protected override Elvoro.Core.CommandCore.Command CreateShadowCommand()
    {
        // Only the folder is cloned; the shadow keeps the live parent resolver.
        var folderClone = _resolveFolder().CloneShallow();

        return new RenameFolderCommand<TItem>(_resolveParent, () => folderClone, _newName);
    }

    protected override void DoExecute()
    {
        var folder = _resolveFolder();

        folder.Name = _newName;
    }

    protected override void DoUndo()
    {
        var folder = _resolveFolder();

        folder.Name = _originalName;
    }
}
