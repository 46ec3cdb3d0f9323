/*
 * Moves one image to a drop index within a trait's image list. The shift itself is handled by the
 * IdentityShiftCommand base class. This class only provides a list delegate that re-resolves the
 * trait by id.
 */
using System;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Library.Tags.TagItems;
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Contiguous.Identity;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Library.Tags.Images;

public sealed class ReorderTraitImageCommand : IdentityShiftCommand<ImageAsset>
{
    /// <summary>
    /// If the trait cannot be resolved when the delegate runs, the delegate throws
    /// HighLevelValidateException.
    /// </summary>
    public ReorderTraitImageCommand(Func<TraitId, Trait?> resolveTrait, TraitId traitId, AssetId imageId, int dropIndex)
        : base(
            () => (resolveTrait(traitId) ?? throw new HighLevelValidateException("The trait no longer exists.")).Images,
            imageId.Value, dropIndex)
    {
    }

    public ReorderTraitImageCommand(Func<TagRegistry> resolveRegistry, TraitId traitId, AssetId imageId, int dropIndex)
        : this(id => resolveRegistry().FindTrait(id), traitId, imageId, dropIndex) { }
}
