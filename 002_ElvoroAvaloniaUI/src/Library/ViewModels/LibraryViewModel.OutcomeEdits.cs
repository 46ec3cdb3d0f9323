/*
 * Edits outcomes from the library view model: it changes how many subject tags an outcome requires
 * (its arity), lists and repairs consequences that have too few subject tags, and sets an
 * outcome's scale policy and terminal flag. Every operation builds commands and hands them to
 * Execute. Several commands are wrapped in a BatchCommand. The registry and the workspace data
 * reach each command as lambdas, so the command looks them up when it runs.
 * GetOutcomeArityConflictTargets yields the targets that a repair plan refers to, and
 * RepairOutcomeArity turns that plan into commands.
 */
using Elvoro.AvaloniaUI.Effects;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Nodes;
using Elvoro.AvaloniaUI.Shared.Reordering;
using Elvoro.AvaloniaUI.Shared.ViewModels;
using Elvoro.AvaloniaUI.Workspace.ViewModels;
using Elvoro.AvaloniaUI.Writer;
using Elvoro.AvaloniaUI.Writer.Panels;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.TagManager;
using System.Collections.Generic;
using Elvoro.VisualCore;
using Elvoro.Commands.AppDomain.Library.Tags;
using Elvoro.Commands.AppDomain.Outcomes;
using Elvoro.Commands.AppDomain.Workspace.Focuses;
using Elvoro.Commands.AppDomain.Workspace.Scenes.SceneData;
using Elvoro.Core;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Support.BaseClasses;
using Elvoro.Core.Ids;
using System.ComponentModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Elvoro.AvaloniaUI.Library.ViewModels;

public partial class LibraryViewModel
    : UndoableViewModelBase, IReorderTarget, IBackgroundNoteReferenceCatalog, IHistoryViewModel, IAmbientRendererSource, IEditorPanelReferenceCatalog, IFocusSceneSwitchHost
{
    /// <summary>
    /// When removeInvalidUsages is true, this first queues removals for every scene and connector
    /// consequence of this outcome that has fewer subject tags than requiredSubjectCount. The arity
    /// command comes last. For example, with requiredSubjectCount 2, a consequence with one subject
    /// tag is removed, while one with two or three is kept. When the flag is false, only the arity
    /// command runs.
    /// </summary>
    internal CommandResult SetOutcomeArity(
        Elvoro.AppDomain.Outcomes.Outcome outcome,
        int requiredSubjectCount,
        bool removeInvalidUsages = false)
    {
        // The list is built once, so removal planning walks one fixed set of workspaces.
        var workspaces = _resolveAllWorkspaces().ToList();
        var commands = new List<Command>();
        if (removeInvalidUsages)
        {
            foreach (var workspace in workspaces)
            {
                foreach (var scene in workspace.GetAllSceneData())
                {
                    var consequenceIds = scene.Consequences.Items
                        .Where(consequence =>
                            consequence.OutcomeId == outcome.Id
                            && consequence.SubjectTagIds.Count < requiredSubjectCount)
                        .Select(consequence => consequence.Id)
                        .ToList();
                    if (consequenceIds.Count > 0)
                    {
                        // The id is copied so the lambda finds the scene again by id when the
                        // command runs, instead of keeping this scene object.
                        var sceneId = scene.Id;
                        commands.Add(new RemoveSceneConsequenceCommand(
                            () => workspace.GetAllSceneData().First(candidate => candidate.Id == sceneId),
                            consequenceIds));
                    }
                }

                foreach (var focus in workspace.GetAllFocusesIncludingBackground())
                {
                    foreach (var connector in focus.Outgoing.Items)
                    {
                        var consequenceIds = connector.Consequences.Items
                            .Where(consequence =>
                                consequence.OutcomeId == outcome.Id
                                && consequence.SubjectTagIds.Count < requiredSubjectCount)
                            .Select(consequence => consequence.Id)
                            .ToList();
                        if (consequenceIds.Count > 0)
                        {
                            // Connector removals take the workspace and connector id directly,
                            // while scene removals get a lookup lambda.
                            commands.Add(new RemoveConnectorConsequenceCommand(
                                workspace,
                                connector.Id,
                                consequenceIds));
                        }
                    }
                }
            }
        }

        // The removals come first so the arity command is added after them. The flag is passed
        // through to this command as well.
        commands.Add(new SetOutcomeArityCommand(
            () => Manager.OutcomeRegistry,
            () => _resolveAllWorkspaces().SelectMany(workspace => workspace.GetAllSceneData()),
            () => _resolveAllWorkspaces().SelectMany(workspace => workspace.GetAllFocusesIncludingBackground().SelectMany(focus => focus.Outgoing.Items)),
            outcome.Id,
            requiredSubjectCount,
            removeInvalidUsages));
        // With no removals queued, the arity command runs alone instead of inside a one-item
        // batch.
        return Execute(
            commands.Count == 1
                ? commands[0]
                : new BatchCommand(commands));
    }

    /// <summary>
    /// Produces one target for each consequence of this outcome that has fewer subject tags than
    /// requiredSubjectCount. Within each workspace, scene consequences come before connector ones.
    /// The list is empty when nothing conflicts. This uses the same shortfall test as
    /// SetOutcomeArity, so both find the same consequences.
    /// </summary>
    internal IReadOnlyList<OutcomeArityRepairTarget> GetOutcomeArityConflictTargets(
        Elvoro.AppDomain.Outcomes.Outcome outcome,
        int requiredSubjectCount)
    {
        // The tag list is copied once, and that same list is given to every target.
        var tags = Registry.Tags.Items.ToList();
        var targets = new List<OutcomeArityRepairTarget>();
        foreach (var workspace in _resolveAllWorkspaces())
        {
            foreach (var scene in workspace.GetAllSceneData())
            {
                foreach (var consequence in scene.Consequences.Items
                    .Where(consequence =>
                        consequence.OutcomeId == outcome.Id
                        && consequence.SubjectTagIds.Count < requiredSubjectCount))
                {
                    // A null, empty or whitespace title shows as "Untitled scene". Other titles
                    // are trimmed.
                    var title = DisplayName(scene.Title, "Untitled scene");
                    // A scene target carries a scene id and a null connector id.
                    // RepairOutcomeArity checks which id is set to choose the scene or connector
                    // command.
                    targets.Add(new OutcomeArityRepairTarget(
                        $"Scene \"{title}\"",
                        workspace,
                        scene.Id,
                        null,
                        consequence,
                        tags));
                }
            }

            foreach (var focus in workspace.GetAllFocusesIncludingBackground())
            {
                foreach (var connector in focus.Outgoing.Items)
                {
                    foreach (var consequence in connector.Consequences.Items
                        .Where(consequence =>
                            consequence.OutcomeId == outcome.Id
                            && consequence.SubjectTagIds.Count < requiredSubjectCount))
                    {
                        // The connector's ToId may not resolve to a focus. In that case the label
                        // reads, for example, "Connector Dock → unknown focus".
                        var target = workspace.FindFocus(connector.ToId);
                        var sourceName = DisplayName(focus.Concept, "Unnamed focus");
                        var targetName = target is null
                            ? "unknown focus"
                            : DisplayName(target.Concept, "Unnamed focus");
                        // A connector target carries a null scene id and the connector's id. Its
                        // label names the focus the connector leaves and the focus it points to.
                        targets.Add(new OutcomeArityRepairTarget(
                            $"Connector {sourceName} → {targetName}",
                            workspace,
                            null,
                            connector.Id,
                            consequence,
                            tags));
                    }
                }
            }
        }

        return targets;
    }

    internal CommandResult RepairOutcomeArity(
        Elvoro.AppDomain.Outcomes.Outcome outcome,
        int requiredSubjectCount,
        OutcomeArityRepairPlan plan)
    {
        // Unlike SetOutcomeArity, the arity change comes first here and always admits invalid
        // usages. The plan's removals and edits follow it in the same batch, so one undo reverts
        // the whole repair.
        var commands = new List<Command>
        {
            new SetOutcomeArityCommand(
                () => Manager.OutcomeRegistry,
                () => _resolveAllWorkspaces().SelectMany(workspace => workspace.GetAllSceneData()),
                () => _resolveAllWorkspaces().SelectMany(workspace => workspace.GetAllFocusesIncludingBackground().SelectMany(focus => focus.Outgoing.Items)),
                outcome.Id,
                requiredSubjectCount,
                allowInvalidUsages: true)
        };

        // Each change either removes its target's consequence or replaces that consequence's
        // subject tags.
        foreach (var change in plan.Changes)
        {
            var target = change.Target;
            if (change.Remove)
            {
                // The scene id is checked first. A target with a scene id is handled as a scene
                // consequence even if it also has a connector id.
                if (target.SceneId is { } sceneId)
                {
                    commands.Add(new RemoveSceneConsequenceCommand(
                        () => target.Workspace.GetAllSceneData().First(scene => scene.Id == sceneId),
                        target.Consequence.Id));
                }
                else if (target.ConnectorId is { } connectorId)
                {
                    commands.Add(new RemoveConnectorConsequenceCommand(
                        target.Workspace,
                        connectorId,
                        target.Consequence.Id));
                }

                // A removed consequence gets no edit, so the loop moves on to the next change.
                continue;
            }

            // The replacement keeps the outcome id, scale and text of the original consequence.
            // Only the subject tags come from the change.
            var replacement = new Elvoro.AppDomain.Workspace.Items.Consequences.ConsequenceData(
                target.Consequence.OutcomeId,
                change.SubjectTagIds,
                target.Consequence.Scale,
                target.Consequence.Text);
            if (target.SceneId is { } sceneIdToEdit)
            {
                // allowInvalidArity: false makes the edit check the new subjects against the outcome
                // it finds in the registry.
                commands.Add(new EditSceneConsequenceCommand(
                    () => target.Workspace.GetAllSceneData().First(scene => scene.Id == sceneIdToEdit),
                    outcomeId => Manager.OutcomeRegistry.FindById(outcomeId),
                    target.Consequence.Id,
                    replacement,
                    allowInvalidArity: false));
            }
            else if (target.ConnectorId is { } connectorIdToEdit)
            {
                // The connector edit takes a workspace lambda and a connector id. The scene edit
                // instead takes a lambda that finds its scene.
                commands.Add(new EditConnectorConsequenceCommand(
                    () => target.Workspace,
                    outcomeId => Manager.OutcomeRegistry.FindById(outcomeId),
                    connectorIdToEdit,
                    target.Consequence.Id,
                    replacement,
                    allowInvalidArity: false));
            }
        }

        // Even an empty plan runs as a batch that holds only the arity command.
        return Execute(new BatchCommand(commands));
    }

    /// <summary>
    /// For example, "  Dock  " becomes "Dock", while null or "   " gives the fallback text.
    /// </summary>
    private static string DisplayName(string? value, string fallback)
        => string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();

    /// <summary>
    /// Builds a single command. The default required scale and the optional overrides keyed by
    /// consequence id are passed through unchanged. When the caller omits them, they are 0 and
    /// null.
    /// </summary>
    internal CommandResult SetOutcomeScalePolicy(
        Elvoro.AppDomain.Outcomes.Outcome outcome,
        Elvoro.AppDomain.Outcomes.OutcomeScalePolicy scalePolicy,
        double requiredScaleDefault = 0,
        IReadOnlyDictionary<ConsequenceId, double>? requiredScaleOverrides = null)
    {
        var command = new SetOutcomeScalePolicyCommand(
            () => Manager.OutcomeRegistry,
            () => _resolveAllWorkspaces().SelectMany(workspace => workspace.GetAllSceneData()),
            () => _resolveAllWorkspaces().SelectMany(workspace => workspace.GetAllFocusesIncludingBackground().SelectMany(focus => focus.Outgoing.Items)),
            outcome.Id,
            scalePolicy,
            requiredScaleDefault,
            requiredScaleOverrides);
        return Execute(command);
    }

    internal CommandResult SetOutcomeTerminal(Elvoro.AppDomain.Outcomes.Outcome outcome, bool isTerminal)
    {
        // Only the registry is passed here, unlike the arity and scale commands, which also get
        // lambdas for scene and connector data.
        var command = new SetOutcomeTerminalCommand(() => Manager.OutcomeRegistry, outcome.Id, isTerminal);
        return Execute(command);
    }
}
