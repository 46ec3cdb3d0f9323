/*
 * Removes one image from a tag's image list and records where it was, so undo can put it back in
 * the same place. Resolution finds the image by id and throws if the tag does not carry it.
 * Admission then records the image's position. Execute removes the saved instance, and undo
 * reinserts it at that index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Library.Tags.Images;

public sealed class RemoveTagImageCommand : Command
{
    private readonly Func<TagId, BaseTag?> _resolveTag;
    private readonly TagId _tagId;
    private readonly AssetId _imageId;
    /// <summary>
    /// The instance found at resolution; both execute and undo reuse it.
    /// </summary>
    [CreationOwned] private ImageAsset? _removedImage;
    /// <summary>
    /// Starts at -1 and keeps that value if admission finds no matching id.
    /// </summary>
    private int _removedIndex;

    public RemoveTagImageCommand(Func<TagId, BaseTag?> resolveTag, TagId tagId, AssetId imageId)
    {
        _resolveTag = resolveTag;
        _tagId = tagId;
        _imageId = imageId;
        _removedIndex = -1;
    }

    public RemoveTagImageCommand(Func<TagRegistry> resolveRegistry, TagId tagId, AssetId imageId)
        : this(id => resolveRegistry().FindTag(id), tagId, imageId) { }

    private BaseTag Tag => _resolveTag(_tagId) ?? throw new HighLevelValidateException("The tag no longer exists.");

    protected override void ValidateResolution()
    {
        base.ValidateResolution();
        // FirstOrDefault takes the first match, so if the id appears more than once only the first
        // one is handled.
        _removedImage = Tag.Images.Items.FirstOrDefault(image => image.Id == _imageId);
        if (_removedImage is null)
            throw new HighLevelValidateException($"The image was not found on tag '{Tag.Name}'.");
    }

    protected override void ValidateAdmission()
    {
        base.ValidateAdmission();
        // The index is read here, at admission, not at resolution, so it reflects the list as it
        // is just before execution.
        var items = Tag.Images.Items;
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
    /// Resolution throws when the image is missing, so once it has passed this is always true.
    /// </summary>
    protected override bool HasWork() => _removedImage is not null;

    protected override Core.CommandCore.Command CreateShadowCommand()
    {
        // The shadow resolves its own tag id to a shallow clone and sends any other id to the live
        // resolver.
        var targetClone = Tag.CloneShallow();
        return new RemoveTagImageCommand(
            id => id == _tagId ? targetClone : _resolveTag(id),
            _tagId, _imageId);
    }

    protected override void DoExecute() => Tag.Images.Remove(_removedImage!);

    /// <summary>
    /// For example, with images [A, B, C], removing B records index 1, and undo inserts B at 1,
    /// which gives [A, B, C] again.
    /// </summary>
    protected override void DoUndo() => Tag.Images.Insert(_removedIndex, _removedImage!);
}
