/*
 * Grows the background timestamp track until its covered length, span length times space length,
 * reaches a required end index. The growing is done by a child span command. An empty track gets
 * one new blank timestamp at index 0, and otherwise the last timestamp is made longer. Admission
 * rejects any end that is not a positive multiple of the space length, so the division in
 * PopulateCommands is exact. PrepareUndo records nothing of its own.
 */
using System;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.AppDomain.Workspace.Support.Properties;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Contiguous.Span;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Workspace.Timestamps;

/// <summary>
/// Extends the background timestamp track until it covers the required index.
/// </summary>
public sealed class EnsureBackgroundTimestampExtentCommand : GroupCommand
{
    private readonly int _requiredEndIndex;
    private readonly Func<WorkspaceManager> _resolveWorkspace;

    public EnsureBackgroundTimestampExtentCommand(WorkspaceManager workspace, int requiredEndIndex)
        : this(() => workspace, requiredEndIndex) { }

    private EnsureBackgroundTimestampExtentCommand(Func<WorkspaceManager> resolveWorkspace, int requiredEndIndex)
    {
        _resolveWorkspace = resolveWorkspace;
        _requiredEndIndex = requiredEndIndex;
    }

    /// <inheritdoc />
    protected override Command CreateShadowCommand()
    {
        WorkspaceManager workspaceClone = _resolveWorkspace().CloneShallow();
        return new EnsureBackgroundTimestampExtentCommand(() => workspaceClone, _requiredEndIndex);
    }

    /// <inheritdoc />
    protected override bool HasGroupWork()
    {
        var track = _resolveWorkspace().BackgroundTimestamps;
        // Reports no work once the track reaches or passes the required end; the track is never
        // shrunk.
        return track.SpanLength * track.SpaceLength < _requiredEndIndex;
    }

    /// <inheritdoc />
    protected override void ValidateAdmission()
    {
        base.ValidateAdmission();
        int spaceLength = _resolveWorkspace().BackgroundTimestamps.SpaceLength;
        // Example: with space length 4, an end of 12 is accepted, while 10 or 0 is rejected.
        if (_requiredEndIndex <= 0 || _requiredEndIndex % spaceLength != 0)
        {
            throw new HighLevelValidateException("Background timestamp extent must be positive and space-aligned.");
        }
    }

    /// <inheritdoc />
    protected override void PopulateCommands()
    {
        var track = _resolveWorkspace().BackgroundTimestamps;
        // Example: end 12, space length 4 and span length 2 give 12 / 4 - 2 = 1 extra space.
        int additionalSpaces = _requiredEndIndex / track.SpaceLength - track.SpanLength;
        if (additionalSpaces <= 0)
        {
            return;
        }

        if (track.Items.Count == 0)
        {
            // The new item has a default color and empty text, and it takes up all the missing
            // spaces at once.
            var initialSpace = new Timestamp(TimestampId.New(), additionalSpaces, new ItemColor(), string.Empty);
            base.AddCommand(new SpanAddCommand<Timestamp>(
                () => _resolveWorkspace().BackgroundTimestamps,
                [initialSpace],
                addIndex: 0));
        }
        else
        {
            var lastItem = track.Items[track.Items.Count - 1];
            // The last item is found by its id and lengthened by the missing spaces, so items
            // before it keep their lengths.
            base.AddCommand(new SpanResizeCommand<Timestamp>(() => _resolveWorkspace().BackgroundTimestamps,
                lastItem.Id.Value, lastItem.Length + additionalSpaces));
        }
    }

    /// <inheritdoc />
    protected override void PrepareUndo() { }
}
