/*
 * Changes the color of one timestamp, found by id in the workspace track chosen by area. It does
 * this by queueing a span replace command that swaps the item for a copy carrying the new color.
 * Lookup goes through Resolve, which throws a validation exception when the id is missing. Resolve
 * is called during resolution validation so the failure comes early, and again in HasGroupWork and
 * PopulateCommands, each time against the freshly resolved manager. A color equal to the current
 * one means no group work.
 */
using System;
using System.Linq;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.AppDomain.Workspace.Support.Enums;
using Elvoro.AppDomain.Workspace.Support.Properties;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Contiguous.Span;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Workspace.Timestamps;

/// <summary>
/// Replaces one timestamp color with an undoable group command.
/// </summary>
public class RecolorTimestampCommand : GroupCommand
{
    private readonly Func<WorkspaceManager> _resolveManager;
    private readonly TimestampId _timestampId;
    private readonly WorkspaceTimestampArea _area;
    private readonly ItemColor _newColor;

    public RecolorTimestampCommand(
        Func<WorkspaceManager> resolveManager,
        TimestampId timestampId,
        WorkspaceTimestampArea area,
        ItemColor newColor)
    {
        _resolveManager = resolveManager;
        _timestampId = timestampId;
        _area = area;
        _newColor = newColor;
    }

    public RecolorTimestampCommand(
        WorkspaceManager manager,
        Timestamp timestamp,
        WorkspaceTimestampArea area,
        ItemColor newColor)
        : this(() => manager, timestamp.Id, area, newColor) { }

    /// <inheritdoc />
    protected override void ValidateResolution()
    {
        base.ValidateResolution();
        // The result is discarded; the call is made only so that a missing id throws here.
        Resolve();
    }

    /// <inheritdoc />
    protected override bool HasGroupWork() => Resolve().Color != _newColor;

    /// <inheritdoc />
    protected override Command CreateShadowCommand()
    {
        // The shadow command uses a shallow clone of the manager with the same id, area and color.
        WorkspaceManager managerClone = _resolveManager().CloneShallow();
        return new RecolorTimestampCommand(() => managerClone, _timestampId, _area, _newColor);
    }

    /// <inheritdoc />
    protected override void PopulateCommands()
    {
        var timestamp = Resolve();
        // The track is passed as a delegate, so the child command resolves it from the manager
        // each time it uses it.
        AddCommand(new SpanReplaceCommand<Timestamp>(
            () => _resolveManager().TimestampTrack(_area),
            _timestampId.Value,
            timestamp.WithColor(_newColor)));
    }

    /// <inheritdoc />
    protected override void PrepareUndo() { }

    private Timestamp Resolve()
    {
        // Linear scan by id; if ids repeat, the first match is used.
        return _resolveManager().TimestampTrack(_area).Items
                   .FirstOrDefault(candidate => candidate.Id == _timestampId)
               ?? throw new HighLevelValidateException(
                   $"The timestamp was not found in the {_area} workspace track.");
    }
}
