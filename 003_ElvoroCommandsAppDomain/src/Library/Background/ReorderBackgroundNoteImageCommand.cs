using System;
using Elvoro.AppDomain.Library.Background;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.Core.CommandCore.Contiguous.Identity;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;

namespace Elvoro.Commands.AppDomain.Library.Background;

/// <summary>
/// Reordering reuses the identity shift logic and only declares that note content changed.
/// </summary>
public sealed class ReorderBackgroundNoteImageCommand : IdentityShiftCommand<ImageAsset>
{
    private readonly Guid _noteId;

    /// <summary>
    /// The note's image list is resolved on every step; the note is resolved once here to capture
    /// its id.
    /// </summary>
    public ReorderBackgroundNoteImageCommand(Func<BackgroundNote> resolveNote, AssetId imageId, int dropIndex)
        : base(() => resolveNote().Images, imageId.Value, dropIndex)
    {
        _noteId = resolveNote().Id.Value;
    }

    public override ChangeSet DescribeChanges() =>
        ChangeSet.Create(EntityKinds.BackgroundNote, ChangeAspects.Content);
}
