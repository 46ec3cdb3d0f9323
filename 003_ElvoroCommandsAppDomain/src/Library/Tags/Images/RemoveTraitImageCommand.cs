/*
 * Removes one image from a trait's image list and restores it at its old position on undo. The
 * trait is resolved again by id on every access. Resolution captures the matching image instance
 * and fails if the trait has no image with that id. Admission records the image's index, then
 * execute removes the instance and undo inserts it back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Library.Tags.TagItems;
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Library.Tags.Images;

public sealed class RemoveTraitImageCommand : Command
{
    private readonly Func<TraitId, Trait?> _resolveTrait;
    private readonly TraitId _traitId;
    private readonly AssetId _imageId;
    /// <summary>
    /// Kept so that undo reinserts the same object that was removed, not a newly resolved one.
    /// </summary>
    [CreationOwned] private ImageAsset? _removedImage;
    /// <summary>
    /// Keeps the value -1 when no item matches at admission.
    /// </summary>
    private int _removedIndex;

    public RemoveTraitImageCommand(Func<TraitId, Trait?> resolveTrait, TraitId traitId, AssetId imageId)
    {
        _resolveTrait = resolveTrait;
        _traitId = traitId;
        _imageId = imageId;
        _removedIndex = -1;
    }

    public RemoveTraitImageCommand(Func<TagRegistry> resolveRegistry, TraitId traitId, AssetId imageId)
        : this(id => resolveRegistry().FindTrait(id), traitId, imageId) { }

    private Trait Trait => _resolveTrait(_traitId) ?? throw new HighLevelValidateException("The trait no longer exists.");

    protected override void ValidateResolution()
    {
        base.ValidateResolution();
        // Only the first image with a matching id is captured.
        _removedImage = Trait.Images.Items.FirstOrDefault(image => image.Id == _imageId);
        if (_removedImage is null)
            throw new HighLevelValidateException($"The image was not found on trait '{Trait.Name}'.");
    }

    protected override void ValidateAdmission()
    {
        base.ValidateAdmission();
        // This linear scan stops at the first match, which agrees with the FirstOrDefault choice
        // made at resolution.
        var items = Trait.Images.Items;
        for (var i = 0; i < items.Count; i++)
        {
            if (items[i].Id == _imageId)
            {
                _removedIndex = i;
                break;
            }
        }
    }

    /// <summary>
    /// Never false once resolution has succeeded, because a missing image throws there.
    /// </summary>
    protected override bool HasWork() => _removedImage is not null;

    protected override Core.CommandCore.Command CreateShadowCommand()
    {
        // The cloned trait stands in for this id, and any other id still reaches the live
        // resolver.
        var targetClone = Trait.CloneShallow();
        return new RemoveTraitImageCommand(
            id => id == _traitId ? targetClone : _resolveTrait(id),
            _traitId, _imageId);
    }

    protected override void DoExecute() => Trait.Images.Remove(_removedImage!);

    /// <summary>
    /// For example, with images [X, Y] and X removed at index 0, undo inserts X at 0 and restores
    /// [X, Y].
    /// </summary>
    protected override void DoUndo() => Trait.Images.Insert(_removedIndex, _removedImage!);
}
