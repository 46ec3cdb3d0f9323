/*
 * Sets or clears one image slot on a tag as an undoable command. The slot is chosen by a getter
 * and setter pair, and the ForIcon and ForProfile factories wire that pair to the tag's Icon or
 * Profile property. A null new image id means the slot is cleared, so no image lookup is needed.
 * Admission saves the current image in the slot, which HasWork compares with the new one, and undo
 * writes the saved image back.
 */
using System;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Library.Tags.Images;

public sealed class SetTagImageCommand : Command
{
    private readonly Func<TagId, BaseTag?> _resolveTag;
    private readonly TagId _tagId;
    /// <summary>
    /// The getter and setter must target the same slot, because undo writes the value the getter
    /// saw through the setter.
    /// </summary>
    private readonly Func<BaseTag, ImageAsset?> _getImage;
    private readonly Action<BaseTag, ImageAsset?> _setImage;
    private readonly AssetId? _newImageId;
    private readonly Func<AssetId, ImageAsset?> _resolveImage;
    [CreationOwned] private ImageAsset? _previousImage;

    public SetTagImageCommand(Func<TagId, BaseTag?> resolveTag, TagId tagId,
        Func<BaseTag, ImageAsset?> getImage, Action<BaseTag, ImageAsset?> setImage,
        AssetId? newImageId, Func<AssetId, ImageAsset?> resolveImage)
    {
        _resolveTag = resolveTag;
        _tagId = tagId;
        _getImage = getImage;
        _setImage = setImage;
        _newImageId = newImageId;
        _resolveImage = resolveImage;
    }

    /// <summary>
    /// Binds this command to the tag's Icon slot.
    /// </summary>
    public static SetTagImageCommand ForIcon(Func<TagId, BaseTag?> resolveTag, TagId tagId, AssetId? newImageId, Func<AssetId, ImageAsset?> resolveImage)
        => new(resolveTag, tagId, tag => tag.Icon, (tag, image) => tag.Icon = image, newImageId, resolveImage);

    public static SetTagImageCommand ForIcon(Func<TagRegistry> resolveRegistry, TagId tagId, AssetId? newImageId, Func<AssetId, ImageAsset?> resolveImage)
        => ForIcon(id => resolveRegistry().FindTag(id), tagId, newImageId, resolveImage);

    /// <summary>
    /// Binds this command to the tag's Profile slot.
    /// </summary>
    public static SetTagImageCommand ForProfile(Func<TagId, BaseTag?> resolveTag, TagId tagId, AssetId? newImageId, Func<AssetId, ImageAsset?> resolveImage)
        => new(resolveTag, tagId, tag => tag.Profile, (tag, image) => tag.Profile = image, newImageId, resolveImage);

    public static SetTagImageCommand ForProfile(Func<TagRegistry> resolveRegistry, TagId tagId, AssetId? newImageId, Func<AssetId, ImageAsset?> resolveImage)
        => ForProfile(id => resolveRegistry().FindTag(id), tagId, newImageId, resolveImage);

    private BaseTag Tag => _resolveTag(_tagId) ?? throw new HighLevelValidateException("The tag no longer exists.");

    // newImageId == null means clear (no load required).
    private ImageAsset? NewImage => _newImageId is { } id
        ? (_resolveImage(id) ?? throw new HighLevelValidateException("The image no longer exists."))
        : null;

    protected override void ValidateResolution()
    {
        base.ValidateResolution();
        _ = Tag;
        // When the id is null this returns null without calling the image resolver, so clearing a
        // slot never fails here.
        _ = NewImage; // throws if new image not found
    }

    protected override void ValidateAdmission()
    {
        base.ValidateAdmission();
        // The previous image is captured at admission, just before execution, not when the command
        // is created.
        _previousImage = _getImage(Tag);
    }

    /// <summary>
    /// The comparison uses reference identity. If the slot already holds the very instance being
    /// set, or it is empty and is being cleared (null vs null), there is no work.
    /// </summary>
    protected override bool HasWork() => !ReferenceEquals(_previousImage, NewImage);

    protected override Core.CommandCore.Command CreateShadowCommand()
    {
        // The shadow keeps the same slot accessors and new id, but its own tag id resolves to a
        // shallow clone.
        var targetClone = Tag.CloneShallow();
        return new SetTagImageCommand(
            id => id == _tagId ? targetClone : _resolveTag(id),
            _tagId, _getImage, _setImage, _newImageId, _resolveImage);
    }

    /// <summary>
    /// NewImage is resolved again at this point, so an image removed after validation throws during
    /// execute.
    /// </summary>
    protected override void DoExecute() => _setImage(Tag, NewImage);
    /// <summary>
    /// Undo restores the admission snapshot, which may be null if the slot was empty before.
    /// </summary>
    protected override void DoUndo() => _setImage(Tag, _previousImage);
}
