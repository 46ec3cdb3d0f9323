/*
 * Edits a connector consequence by removing the old entry and adding the replacement at the index
 * the old one held, so its position is kept. The public constructors all lead to the first one,
 * which stores delegates that resolve the workspace and outcomes on demand. The shadow command
 * runs against a shallow workspace clone in which the connector's two end focuses and the connect
 * are isolated. Resolution checks that the old entry still exists, and undo preparation checks
 * that the replacement entry is present.
 */
using System;
using Elvoro.AppDomain.Outcomes;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Items.Consequences;
using Elvoro.AppDomain.Workspace.Items.Focuses;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Workspace.Focuses;

/// <summary>
/// Replaces one consequence on a connector with the edited consequence, preserving its
/// position on the connector.
/// </summary>
public class EditConnectorConsequenceCommand : GroupCommand
{
    private readonly Func<WorkspaceManager> resolveWorkspace;
    private readonly Func<OutcomeId, Outcome> resolveOutcome;
    
    private readonly FocusConnectId connectId;
    private readonly ConsequenceId replaceId;
    private readonly ConsequenceData replacement;
    /// <summary>
    /// Only passed through to the add step; the public wrapper constructors leave it at false.
    /// </summary>
    private readonly bool allowInvalidArity;

    public EditConnectorConsequenceCommand(
        Func<WorkspaceManager> resolveWorkspace,
        Func<OutcomeId, Outcome> resolveOutcome,
        FocusConnectId connectId,
        ConsequenceId replaceId,
        [CreationOwned] ConsequenceData replacement,
        bool allowInvalidArity = false)
    {
        this.resolveWorkspace = resolveWorkspace;
        this.resolveOutcome = resolveOutcome;
        this.connectId = connectId;
        this.replaceId = replaceId;
        this.replacement = replacement;
        this.allowInvalidArity = allowInvalidArity;
    }

    /// <summary>
    /// The outcome lookup calls resolveOutcomes on every lookup, so it always searches the registry
    /// returned at that moment.
    /// </summary>
    public EditConnectorConsequenceCommand(
        Func<WorkspaceManager> resolveWorkspace,
        Func<OutcomeRegistry> resolveOutcomes,
        FocusConnectId connectId,
        ConsequenceId replaceId,
        ConsequenceData replacement)
        : this(resolveWorkspace, outcomeId => resolveOutcomes().FindById(outcomeId), connectId, replaceId, replacement)
    {
    }

    public EditConnectorConsequenceCommand(
        WorkspaceManager workspace,
        OutcomeRegistry outcomes,
        FocusConnectId connectId,
        ConsequenceId replaceId,
        ConsequenceData replacement)
        : this(() => workspace, () => outcomes, connectId, replaceId, replacement)
    {
    }

    public override string DisplayLabel => "Edit consequence";

    protected override Command CreateShadowCommand()
    {
        var workspace = resolveWorkspace();
        var connect = AddConnectorConsequenceCommand.FindConnect(workspace, connectId);
        // Only the connect's two endpoint focuses and the connect itself are named for isolation,
        // which is enough because the edit touches only that connect's consequence list.
        var workspaceClone = workspace.CloneShallowWithFocusesIsolated(
            [connect.FromId, connect.ToId],
            [connectId]);
        return new EditConnectorConsequenceCommand(
            () => workspaceClone,
            resolveOutcome,
            connectId,
            replaceId,
            replacement,
            allowInvalidArity);
    }

    protected override void ValidateResolution()
    {
        base.ValidateResolution();

        if (ResolveOriginalIndex() < 0)
        {
            throw new HighLevelValidateException("The consequence entry being edited no longer exists on the connector.");
        }
    }

    protected override void PrepareUndo()
    {
        base.PrepareUndo();

        var connect = AddConnectorConsequenceCommand.FindConnect(resolveWorkspace(), connectId);
        // This looks up replacement.Id rather than replaceId, because after the edit the connector
        // should hold the new entry, not the old one.
        if (connect.Consequences.IndexOfId(replacement.Id.Value) < 0)
        {
            throw new HighLevelValidateException("The edited consequence entry no longer exists on the connector.");
        }
    }

    protected override void PopulateCommands()
    {
        // The index is read before either child step runs. For example, if the old entry sits at
        // index 2 of [a, b, old, d], removal leaves [a, b, d] and the add inserts the replacement
        // at 2, giving [a, b, new, d].
        var originalIndex = ResolveOriginalIndex();

        AddCommand(new RemoveConnectorConsequenceCommand(
            resolveWorkspace,
            connectId,
            replaceId));

        AddCommand(new AddConnectorConsequenceCommand(
            resolveWorkspace,
            resolveOutcome,
            connectId,
            replacement,
            originalIndex,
            allowInvalidArity));
    }

    /// <summary>
    /// A negative result means replaceId is not on the connector; ValidateResolution rejects the
    /// command in that case.
    /// </summary>
    private int ResolveOriginalIndex()
    {
        var connect = AddConnectorConsequenceCommand.FindConnect(resolveWorkspace(), connectId);
        return connect.Consequences.IndexOfId(replaceId.Value);
    }
}
