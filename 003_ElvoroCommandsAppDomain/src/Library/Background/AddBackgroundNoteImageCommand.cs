/*
 * Adds a library image to a background note's image list as an undoable command. Note and image
 * are reached through resolver delegates on each step, and the shadow command swaps in a deep
 * clone of the note while keeping the same image resolver.
 */
using System;
using Elvoro.AppDomain.Library.Background;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Library.Background;

public sealed class AddBackgroundNoteImageCommand : Command
{
    private readonly Func<BackgroundNote> _resolveNote;
    private readonly AssetId _imageId;
    private readonly Func<AssetId, ImageAsset?> _resolveImage;
    private readonly Guid _noteId;

    public AddBackgroundNoteImageCommand(
        Func<BackgroundNote> resolveNote,
        AssetId imageId,
        Func<AssetId, ImageAsset?> resolveImage)
    {
        _resolveNote = resolveNote;
        _imageId = imageId;
        _resolveImage = resolveImage;
        // The note resolver is called here, so it must already return a note at construction.
        _noteId = _resolveNote().Id.Value;
    }

    private ImageAsset Image =>
        _resolveImage(_imageId) ?? throw new HighLevelValidateException("The image no longer exists.");

    public override ChangeSet DescribeChanges() =>
        ChangeSet.Create(EntityKinds.BackgroundNote, ChangeAspects.Content);

    protected override void ValidateResolution()
    {
        base.ValidateResolution();

        // Reading Image runs the resolver, so a missing image becomes a validation error before
        // execution.
        _ = Image;
    }

    /// <summary>
    /// The check uses the id's underlying value, so an image already on the note means there is no
    /// work.
    /// </summary>
    protected override bool HasWork() => !_resolveNote().Images.Contains(_imageId.Value);

    protected override Command CreateShadowCommand()
    {
        BackgroundNote original = _resolveNote();
        BackgroundNote clone = original.CloneDeep();
        return new AddBackgroundNoteImageCommand(() => clone, _imageId, _resolveImage);
    }

    protected override void DoExecute()=> _resolveNote().Images.Add(Image);

    /// <summary>
    /// Undo resolves the image again, so it throws if the resolver no longer finds it.
    /// </summary>
    protected override void DoUndo() => _resolveNote().Images.Remove(Image);
}
