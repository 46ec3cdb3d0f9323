/*
 * Removes one image, chosen by id, from a background note as an undoable command. Resolution finds
 * and keeps the image object, admission records its index, and undo inserts that same object back
 * at that index. The shadow command repeats the work on a deep clone of the note.
 */
using System;
using Elvoro.AppDomain.Library.Background;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Library.Background;

public sealed class RemoveBackgroundNoteImageCommand : Command
{
    private readonly Func<BackgroundNote> _resolveNote;
    private readonly AssetId _imageId;
    private readonly Guid _noteId;

    [CreationOwned]
    private ImageAsset? _removedImage;
    private int _removedIndex;

    public RemoveBackgroundNoteImageCommand(
        Func<BackgroundNote> resolveNote,
        AssetId imageId)
    {
        _resolveNote = resolveNote;
        _imageId = imageId;
        _noteId = _resolveNote().Id.Value;
        // -1 means no index has been recorded yet.
        _removedIndex = -1;
    }

    public override ChangeSet DescribeChanges() =>
        ChangeSet.Create(EntityKinds.BackgroundNote, ChangeAspects.Content);

    protected override void ValidateResolution()
    {
        base.ValidateResolution();
        var images = _resolveNote().Images.Items;
        for (int i = 0; i < images.Count; i++)
        {
            if (images[i].Id == _imageId)
            {
                _removedImage = images[i];
                break;
            }
        }

        // A missing id is a validation error, not a no-op.
        if (_removedImage is null)
        {
            throw new HighLevelValidateException(
                $"The selected image was not found on Background Note '{_resolveNote().Name}'.");
        }
    }

    protected override void ValidateAdmission()
    {
        base.ValidateAdmission();
        var images = _resolveNote().Images.Items;
        for (int i = 0; i < images.Count; i++)
        {
            if (images[i].Id == _imageId)
            {
                _removedIndex = i;
                return;
            }
        }
    }

    /// <summary>
    /// This is true only after ValidateResolution has stored the image, so it depends on that step
    /// having run.
    /// </summary>
    protected override bool HasWork() => _removedImage is not null;

    protected override Command CreateShadowCommand()
    {
        BackgroundNote original = _resolveNote();
        BackgroundNote clone = original.CloneDeep();
        return new RemoveBackgroundNoteImageCommand(() => clone, _imageId);
    }

    protected override void DoExecute() =>
        _resolveNote().Images.Remove(_removedImage!);

    /// <summary>
    /// With images [x, y, z], removing y records index 1, and undo inserts y at 1, giving [x, y, z]
    /// again.
    /// </summary>
    protected override void DoUndo() =>
        _resolveNote().Images.Insert(_removedIndex, _removedImage!);
}
