/*
 * Appends an image asset to a trait's image list as an undoable command. The trait and the image
 * are re-resolved by id each time they are read, and a missing one raises a
 * HighLevelValidateException. Execute adds the image and undo removes that same image. The shadow
 * copy runs against a shallow clone of the trait.
 */
using System;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Library.Tags.TagItems;
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Library.Tags.Images;

public sealed class AddTraitImageCommand : Command
{
    private readonly Func<TraitId, Trait?> _resolveTrait;
    private readonly TraitId _traitId;
    private readonly AssetId _imageId;
    private readonly Func<AssetId, ImageAsset?> _resolveImage;

    public AddTraitImageCommand(Func<TraitId, Trait?> resolveTrait, TraitId traitId, AssetId imageId, Func<AssetId, ImageAsset?> resolveImage)
    {
        _resolveTrait = resolveTrait;
        _traitId = traitId;
        _imageId = imageId;
        _resolveImage = resolveImage;
    }

    public AddTraitImageCommand(Func<TagRegistry> resolveRegistry, TraitId traitId, AssetId imageId, Func<AssetId, ImageAsset?> resolveImage)
        : this(id => resolveRegistry().FindTrait(id), traitId, imageId, resolveImage) { }

    /// <summary>
    /// This getter is re-evaluated on every access instead of being cached once.
    /// </summary>
    private Trait Trait => _resolveTrait(_traitId) ?? throw new HighLevelValidateException("The trait no longer exists.");
    private ImageAsset Image => _resolveImage(_imageId) ?? throw new HighLevelValidateException("The image no longer exists.");

    protected override void ValidateResolution()
    {
        base.ValidateResolution();
        _ = Trait;
        _ = Image;
    }

    /// <summary>
    /// If the trait already lists this image id, the command reports no work.
    /// </summary>
    protected override bool HasWork() => !Trait.Images.Contains(_imageId.Value);

    protected override Core.CommandCore.Command CreateShadowCommand()
    {
        // Only this trait id maps to the clone. Any other id falls through to the live resolver,
        // unlike the tag variant, which returns null for other ids.
        var targetClone = Trait.CloneShallow();
        return new AddTraitImageCommand(
            id => id == _traitId ? targetClone : _resolveTrait(id),
            _traitId, _imageId, _resolveImage);
    }

    protected override void DoExecute() => Trait.Images.Add(Image);
    protected override void DoUndo() => Trait.Images.Remove(Image);
}
