/*
 * Changes the text of one timestamp, found by id in the workspace track chosen by area. It queues
 * a span replace command that swaps the item for a copy carrying the new text. Resolve throws a
 * validation exception when the id is missing. It runs during resolution validation so the failure
 * comes early, and again in HasGroupWork and PopulateCommands. Texts are compared ordinally, so a
 * change that differs only in case still counts as work.
 */
using System;
using System.Linq;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.AppDomain.Workspace.Support.Enums;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Contiguous.Span;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Workspace.Timestamps;

/// <summary>
/// Replaces one timestamp's text with an undoable group command.
/// </summary>
public class SetTimestampTextCommand : GroupCommand
{
    private readonly Func<WorkspaceManager> _resolveManager;
    private readonly TimestampId _timestampId;
    private readonly WorkspaceTimestampArea _area;
    private readonly string _newText;

    public SetTimestampTextCommand(
        Func<WorkspaceManager> resolveManager,
        TimestampId timestampId,
        WorkspaceTimestampArea area,
        string newText)
    {
        _resolveManager = resolveManager;
        _timestampId = timestampId;
        _area = area;
        _newText = newText;
    }

    public SetTimestampTextCommand(
        WorkspaceManager manager,
        Timestamp timestamp,
        WorkspaceTimestampArea area,
        string newText)
        : this(() => manager, timestamp.Id, area, newText) { }

    /// <inheritdoc />
    protected override void ValidateResolution()
    {
        base.ValidateResolution();
        // The result is discarded; the call is made only so that a missing id throws here.
        Resolve();
    }

    /// <inheritdoc />
    protected override bool HasGroupWork()
        => !string.Equals(Resolve().Text, _newText, StringComparison.Ordinal);

    /// <inheritdoc />
    protected override Command CreateShadowCommand()
    {
        // The shadow command uses a shallow clone of the manager with the same id, area and text.
        WorkspaceManager managerClone = _resolveManager().CloneShallow();
        return new SetTimestampTextCommand(() => managerClone, _timestampId, _area, _newText);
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
            timestamp.WithText(_newText)));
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
