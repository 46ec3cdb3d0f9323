/*
 * Defines two reorder commands as thin wrappers over generic shift bases. The tag-folder reorder
 * hands a manager delegate and the manager's Tags track to a track-item shift base, passing the
 * ids as raw values. The tag-type reorder works on the registry's Types set. It decides for itself
 * whether a move is needed and how to rebuild itself over a registry clone.
 */
using System;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.Commands.AppDomain.Shared;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.Contracts.Commands.Attributes;

namespace Elvoro.Commands.AppDomain.Library.Tags.Reorder;

[HistoryUndoable(nameof(DescribeChanges))]
public class ReorderTagFolderCommand : TrackItemShiftCommand<LibraryManager, Elvoro.AppDomain.Library.Tags.TagManager.TagFolder>
{
    /// <summary>
    /// Ids are unwrapped to raw values for the base. The dropIndex is passed through unchanged.
    /// </summary>
    public ReorderTagFolderCommand(Func<LibraryManager> resolveManager, TagFolderId fromFolderId, TagFolderId toFolderId, int dropIndex)
        : base(
            resolveManager,
            manager => manager.Tags,
            fromFolderId.Value,
            toFolderId.Value,
            dropIndex)
    {
    }

    public ReorderTagFolderCommand(LibraryManager manager, TagFolderId fromFolderId, TagFolderId toFolderId, int dropIndex)
        : this(() => manager, fromFolderId, toFolderId, dropIndex)
    {
    }
}

[HistoryUndoable(nameof(DescribeChanges))]
public class ReorderTagTypeCommand : ReorderNamedIdentitySetCommand<TagRegistry, TagType>
{
    public ReorderTagTypeCommand(
        Func<TagRegistry> resolveRegistry,
        TagTypeId fromTypeId,
        TagTypeId toTypeId,
        int dropIndex)
        : base(
            resolveRegistry,
            registry => registry.Types,
            fromTypeId.Value,
            toTypeId.Value,
            dropIndex,
            registry => registry.CloneShallow())
    {
    }

    /// <summary>
    /// A drop onto the type's current position is no work. For example, with the type at index 2, a
    /// DropIndex of 2 gives false and any other index gives true.
    /// </summary>
    protected override bool HasWork() => DropIndex != Set.IndexOf(FromId);
    /// <summary>
    /// Rebuilds the command over the cloned registry from the stored raw ids, wrapping them back
    /// into TagTypeId.
    /// </summary>
    protected override Command CreateShadowOver(Func<TagRegistry> resolveClone)
        => new ReorderTagTypeCommand(resolveClone, new TagTypeId(FromId), new TagTypeId(ToId), DropIndex);

    public ReorderTagTypeCommand(TagRegistry registry, TagTypeId fromTypeId, TagTypeId toTypeId, int dropIndex)
        : this(() => registry, fromTypeId, toTypeId, dropIndex)
    {
    }
}
