/*
 * Inserts one consequence into a focus connector's consequence list. The connector is located by
 * id through the workspace each time the base track-add command resolves its owner. Admission
 * requires the connector's target focus to exist and to be of type Choice. It then applies the
 * outcome rules shared with scene consequences. The three constructors differ only in how the
 * workspace and the outcome lookup are supplied.
 */
using Elvoro.AppDomain.Outcomes;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Items.Consequences;
using Elvoro.AppDomain.Workspace.Items.Focuses;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.AppDomain.Workspace.Support.Enums;
using Elvoro.Commands.AppDomain.Shared;
using Elvoro.Commands.AppDomain.Workspace.Scenes.SceneData;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Exceptions;
using Elvoro.Core.Structures.Tracks;

namespace Elvoro.Commands.AppDomain.Workspace.Focuses;

/// <summary>
/// Normal track add for a consequence on a connector.
/// </summary>
public class AddConnectorConsequenceCommand : TrackItemAddCommand<FocusConnect, ConsequenceData>
{
    private readonly Func<WorkspaceManager> _resolveWorkspace;
    private readonly Func<OutcomeId, Outcome?> _resolveOutcome;
    private readonly FocusConnectId _connectId;
    /// <summary>
    /// Only settable through the first constructor; the registry-based constructors leave it false.
    /// </summary>
    private readonly bool _allowInvalidArity;

    public AddConnectorConsequenceCommand(
        Func<WorkspaceManager> resolveWorkspace,
        Func<OutcomeId, Outcome?> resolveOutcome,
        FocusConnectId connectId,
        [Core.CommandCore.CreationOwned] ConsequenceData consequence,
        int? addIndex = null,
        bool allowInvalidArity = false)
        : base(
            () => FindConnect(resolveWorkspace(), connectId),
            connect => connect.Consequences,
            [consequence],
            addIndex)
    {
        _resolveWorkspace = resolveWorkspace;
        _resolveOutcome = resolveOutcome;
        _connectId = connectId;
        _allowInvalidArity = allowInvalidArity;
    }

    public AddConnectorConsequenceCommand(
        Func<WorkspaceManager> resolveWorkspace,
        Func<OutcomeRegistry> resolveOutcomes,
        FocusConnectId connectId,
        ConsequenceData consequence,
        int? addIndex = null)
        : this(
            resolveWorkspace,
            outcomeId => resolveOutcomes().FindById(outcomeId),
            connectId,
            consequence,
            addIndex)
    {
    }

    public AddConnectorConsequenceCommand(
        WorkspaceManager workspace,
        OutcomeRegistry outcomes,
        FocusConnectId connectId,
        ConsequenceData consequence,
        int? addIndex = null)
        : this(() => workspace, () => outcomes, connectId, consequence, addIndex)
    {
    }

    public override string DisplayLabel
        => "Add consequence";

    protected override void ValidateAdmission()
    {
        base.ValidateAdmission();
        WorkspaceManager workspace = _resolveWorkspace();
        FocusConnect connect = FindConnect(workspace, _connectId);
        // The connector itself was already found; this checks that the focus it points to is still
        // present.
        Focus target = workspace.FindFocus(connect.ToId)
            ?? throw new HighLevelValidateException("The connector target was not found in the workspace.");
        if (target.Type != FocusType.Choice)
        {
            throw new HighLevelValidateException("Connector outcomes are only available when the target focus is a Choice.");
        }

        // Runs only after the target is known to be a Choice. AddedItems holds the single
        // consequence passed in.
        AddSceneConsequenceCommand.ValidateOutcomeRequirements(_resolveOutcome, AddedItems, _allowInvalidArity);
    }

    /// <summary>
    /// Shared lookup that turns a missing connector into a validation exception instead of a null.
    /// </summary>
    internal static FocusConnect FindConnect(WorkspaceManager workspace, FocusConnectId connectId)
        => workspace.FindConnect(connectId)
        ?? throw new HighLevelValidateException("The connector was not found in the workspace.");
}
