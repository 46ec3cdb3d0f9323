/*
 * Moves one image within a tag's image list to a drop index by delegating to IdentityShiftCommand.
 * The only thing it supplies is a delegate that yields the list and that fails if the tag is gone.
 */
using System;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Contiguous.Identity;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Library.Tags.Images;

public sealed class ReorderTagImageCommand : IdentityShiftCommand<ImageAsset>
{
    /// <summary>
    /// The list delegate calls the tag resolver again on each call, instead of capturing the list
    /// once.
    /// </summary>
    public ReorderTagImageCommand(Func<TagId, BaseTag?> resolveTag, TagId tagId, AssetId imageId, int dropIndex)
        : base(
            () => (resolveTag(tagId) ?? throw new HighLevelValidateException("The tag no longer exists.")).Images,
            imageId.Value, dropIndex)
    {
    }

    public ReorderTagImageCommand(Func<TagRegistry> resolveRegistry, TagId tagId, AssetId imageId, int dropIndex)
        : this(id => resolveRegistry().FindTag(id), tagId, imageId, dropIndex) { }
}
