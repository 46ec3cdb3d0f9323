/*
 * Resizes one item, found by id on a track, to a new length, and on undo resizes it back to the
 * length it had before. The track is resolved through a delegate on every call, so each step sees
 * the current track. ValidateAdmission rejects tracks without a resize policy and records the old
 * length. HasWork and DoUndo read that recorded length, so admission has to run before them. The
 * shadow copy works on a shallow clone of the track and shares the same higher-spaces holder.
 */
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.Exceptions;
using Elvoro.Core.Support.Interfaces.BaseProperties;
using Elvoro.Core.Support.Interfaces.Collections.Contiguous;

namespace Elvoro.Core.CommandCore.Shared;

public class BaseResizeCommand<TTrack, TItem> : Command
    where TTrack : BaseTrack<TTrack, TItem>
    where TItem : class, IUnique, IResizable<TItem>
{
    // Fields

    private readonly Func<TTrack> _resolveTrack;

    private readonly Guid _itemId;
    private readonly int _newLength;

    private readonly ISpaceHolder? _higherSpaces;
    /// <summary>
    /// Stays 0 until ValidateAdmission sets it; it is not passed to the shadow, which records its
    /// own.
    /// </summary>
    private int _oldLength;

    // Ctor

    /// <summary>
    /// Creates a new commnd, which assumes 'coordinates' from the target item
    /// </summary>
    /// <param name="track"></param>
    /// <param name="item"></param>
    /// <param name="newLength"></param>
    /// <param name="higherSpaces"></param>
    public BaseResizeCommand(TTrack track, TItem item, int newLength, ISpaceHolder? higherSpaces = null)
        : this(() => track, item.Id, newLength, higherSpaces) { }

    public BaseResizeCommand(
        Func<TTrack> resolveTrack, 
        Guid itemId, 
        int newLength,
        ISpaceHolder? higherSpaces = null)
    {
        _resolveTrack = resolveTrack;
        _itemId = itemId;
        _newLength = newLength;
        _higherSpaces = higherSpaces;
    }

    // Overrides

    protected override Command CreateShadowCommand()
    {
        var newTrack = _resolveTrack().CloneShallow();
        return new BaseResizeCommand<TTrack, TItem>(
            () => newTrack,
            _itemId,
            _newLength,
            _higherSpaces);
    }

    /// <summary>
    /// The result is discarded; only the lookup by id is wanted here.
    /// </summary>
    protected override void ValidateResolution() => _resolveTrack().GetById(_itemId);

    protected override void ValidateAdmission()
    {
        var track = _resolveTrack();

        if (track.ItemResizePolicy is null)
            throw new HighLevelValidateException("Track does not support resizing.");

        // Taken before any resize, this is the baseline for HasWork and the length DoUndo
        // restores.
        _oldLength = track.GetById(_itemId).Length;
    }
        
    /// <summary>
    /// For example, an old length of 40 and a new length of 40 means there is no work.
    /// </summary>
    protected override bool HasWork() => _oldLength != _newLength;

    protected override void DoExecute()
    {
        var track = _resolveTrack();
        var item = track.GetById(_itemId);
        track.Resize(item, _newLength, _higherSpaces);
    }

    protected override void DoUndo()
    {
        var track = _resolveTrack();
        // If the item is gone, undo returns without touching the track.
        if (!track.Contains(_itemId)) return;   // newer droplet, etc
        
        var item = track.GetById(_itemId);
        track.Resize(item, _oldLength, _higherSpaces);
    }
}
