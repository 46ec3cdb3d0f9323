/*
 * Appends an existing image asset to a tag's image list as an undoable command. The tag and the
 * image are both resolved lazily by id through delegates, and every read re-resolves them. If
 * either one is gone at that point, a HighLevelValidateException is thrown. Execute adds the image
 * and undo removes it again.
 */
using System;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Library.Tags.Images;

public sealed class AddTagImageCommand : Command
{
    private readonly Func<TagId, BaseTag?> _resolveTag;
    private readonly TagId _tagId;
    private readonly AssetId _imageId;
    private readonly Func<AssetId, ImageAsset?> _resolveImage;

    public AddTagImageCommand(Func<TagId, BaseTag?> resolveTag, TagId tagId, AssetId imageId, Func<AssetId, ImageAsset?> resolveImage)
    {
        _resolveTag = resolveTag;
        _tagId = tagId;
        _imageId = imageId;
        _resolveImage = resolveImage;
    }

    public AddTagImageCommand(Func<TagRegistry> resolveRegistry, TagId tagId, AssetId imageId, Func<AssetId, ImageAsset?> resolveImage)
        : this(id => resolveRegistry().FindTag(id), tagId, imageId, resolveImage) { }

    /// <summary>
    /// Each read calls the resolver again and never caches, so a tag deleted between steps fails at
    /// the next use.
    /// </summary>
    private BaseTag Tag => _resolveTag(_tagId) ?? throw new HighLevelValidateException("The tag no longer exists.");
    private ImageAsset Image => _resolveImage(_imageId) ?? throw new HighLevelValidateException("The image no longer exists.");

    protected override void ValidateResolution()
    {
        base.ValidateResolution();
        // The discards exist only to trigger the throwing getters above.
        _ = Tag;
        _ = Image;
    }

    /// <summary>
    /// An image whose id is already in the list counts as no work, so adding it twice is a no-op.
    /// </summary>
    protected override bool HasWork() => !Tag.Images.Contains(_imageId.Value);

    protected override Core.CommandCore.Command CreateShadowCommand()
    {
        // The resolver handed to the shadow returns the shallow clone for its own id and null for
        // any other id.
        var targetClone = Tag.CloneShallow();
        return new AddTagImageCommand(
            id => id == targetClone.Id ? targetClone : null,
            _tagId, _imageId, _resolveImage);
    }

    protected override void DoExecute() => Tag.Images.Add(Image);
    protected override void DoUndo() => Tag.Images.Remove(Image);
}
