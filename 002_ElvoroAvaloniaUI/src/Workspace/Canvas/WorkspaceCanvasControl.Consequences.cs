/*
 * Routes consequence changes on a focus connector from the canvas into commands run through
 * Execute. Each public method first picks a target workspace with ResolveScopedWorkspaceManager
 * and returns early when none is found. Otherwise it builds one command keyed by the connector's
 * Id. The add and edit commands receive the workspace as a lambda plus definitions.FindOutcome as
 * their lookup, while the remove command receives the workspace instance directly.
 */
using System;
using System.Collections.Generic;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Items.Consequences;
using Elvoro.AppDomain.Workspace.Items.Focuses;
using Elvoro.AvaloniaUI.Canvas;
using Elvoro.AvaloniaUI.Workspace.ViewModels;
using Elvoro.AvaloniaUI.Workspace.Canvas.Layers;
using Elvoro.Core.Ids;

namespace Elvoro.AvaloniaUI.Workspace.Canvas;

public partial class WorkspaceCanvasControl : InteractiveCanvasControl<WorkspaceCanvasViewModel, WorkspaceLayer>
{
    /// <summary>
    /// Adds a consequence to the given connector through AddConnectorConsequenceCommand.
    /// </summary>
    public void ExecuteAddConsequence(
        FocusConnect connect,
        ConsequenceData consequence,
        LibraryDefinitionResolver definitions,
        Func<WorkspaceManager>? workspaceScopeResolver = null)
    {
        // When neither the caller's resolver nor the bound pane supplies a workspace, the method
        // returns here and no command is built or executed.
        var workspace = ResolveScopedWorkspaceManager(workspaceScopeResolver);
        if (workspace is null) return;

        // The lambda returns the workspace already resolved above, so the command works on that
        // instance rather than calling the caller's resolver again.
        Execute(new Elvoro.Commands.AppDomain.Workspace.Focuses.AddConnectorConsequenceCommand(
            () => workspace,
            definitions.FindOutcome,
            connect.Id,
            consequence,
            null,
            false), null);
    }

    // -------------------------------------------------------------------------
    // Consequence fieldset callbacks (Add / Remove / Edit)

    /// <inheritdoc cref="ExecuteAddConsequence"/>
    public void RemoveConsequence(
        FocusConnect connect,
        ConsequenceId consequenceId,
        Func<WorkspaceManager>? workspaceScopeResolver = null)
    {
        // The same early return applies: with no workspace, the remove command is never created.
        var workspace = ResolveScopedWorkspaceManager(workspaceScopeResolver);
        if (workspace is null) return;

        // Unlike add and edit, this command takes the resolved workspace object itself rather than
        // a factory, and needs no definition lookup.
        Execute(new Elvoro.Commands.AppDomain.Workspace.Focuses.RemoveConnectorConsequenceCommand(
            workspace,
            connect.Id,
            consequenceId), null);
    }

    // -------------------------------------------------------------------------

    /// <param name="consequenceId">The consequence being replaced.</param>
    /// <param name="replacement">The replacement consequence data.</param>
    /// <inheritdoc cref="ExecuteAddConsequence"/>
    public void EditConsequence(
        FocusConnect connect,
        ConsequenceId consequenceId,
        ConsequenceData replacement,
        LibraryDefinitionResolver definitions,
        Func<WorkspaceManager>? workspaceScopeResolver = null)
    {
        var workspace = ResolveScopedWorkspaceManager(workspaceScopeResolver);
        if (workspace is null) return;

        // The replacement data is applied to the existing consequence with consequenceId on this
        // connector, looked up through the same FindOutcome resolver used for adding.
        Execute(new Elvoro.Commands.AppDomain.Workspace.Focuses.EditConnectorConsequenceCommand(
            () => workspace,
            definitions.FindOutcome,
            connect.Id,
            consequenceId,
            replacement,
            false), null);
    }

    // -------------------------------------------------------------------------

    /// <inheritdoc cref="ExecuteAddConsequence"/>
    public void ReplaceAllConsequences(
        FocusConnect connect,
        IReadOnlyList<ConsequenceId> consequenceIds,
        Func<WorkspaceManager>? workspaceScopeResolver = null)
    {
        var workspace = ResolveScopedWorkspaceManager(workspaceScopeResolver);
        if (workspace is null) return;
        // The whole id list goes to the same remove command type used for a single id, in one
        // Execute call.
        Execute(new Elvoro.Commands.AppDomain.Workspace.Focuses.RemoveConnectorConsequenceCommand(
            workspace,
            connect.Id,
            consequenceIds), null);
    }

    /// <summary>
    /// The workspace a consequence command targets: the caller's resolver when one is given, else
    /// the bound pane's workspace. Null when neither yields one.
    /// </summary>
    private WorkspaceManager? ResolveScopedWorkspaceManager(Func<WorkspaceManager>? workspaceScopeResolver)
        => workspaceScopeResolver is not null ? workspaceScopeResolver() : PaneViewModel?.Workspace;
}
