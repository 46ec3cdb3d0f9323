using System;
using Elvoro.AppDomain.Library.Background;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.Core.CommandCore.Contiguous.Identity;
using Elvoro.Core.CommandCore.Invalidation;

namespace Elvoro.Commands.AppDomain.Library.Background;

/// <summary>
/// Reordering reuses the identity shift logic and only declares that note content changed.
/// </summary>
public sealed class ReorderBackgroundNoteImageCommand : IdentityShiftCommand<ImageAsset>
{
    private readonly Guid _noteId;

    public override ChangeSet DescribeChanges() =>
        ChangeSet.Create(EntityKinds.BackgroundNote, ChangeAspects.Content);
}
