/*
 * Builds the canvas's inline editors and its scene and focus deletion. Each Open*Editor method
 * wraps the target's text in field view models whose callbacks run a command or a pane view-model
 * method, then hands a WorkspaceEditVm to OpenWorkspaceEditor. OpenWorkspaceEditor and
 * CloseWorkspaceEditor share the active edit, the popup anchor fields and hover suppression, and
 * must be paired: closing clears that state and then commits the edit. Deletion filters out the
 * root focus and splits story focuses from background focuses. Removals that cascade no further
 * than the request run at once; larger cascades go to an async confirmation path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Primitives.PopupPositioning;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Microsoft.Extensions.Logging;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Items.Focuses;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.AppDomain.Workspace.Support.Enums;
using Elvoro.AppDomain.Workspace.Timelines;
using Elvoro.AvaloniaUI.Canvas;
using Elvoro.AvaloniaUI.Shared.Consequences;
using Elvoro.AvaloniaUI.Workspace.Canvas.Layers;
using Elvoro.AvaloniaUI.Workspace.ViewModels;
using Elvoro.Commands.AppDomain.Workspace.Focuses;
using Elvoro.Commands.AppDomain.Workspace.Timestamps;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;

namespace Elvoro.AvaloniaUI.Workspace.Canvas;

public partial class WorkspaceCanvasControl : InteractiveCanvasControl<WorkspaceCanvasViewModel, WorkspaceLayer>
{
  // Reason editor for a connector. Outcomes can only be edited when the
  // connector leads into a choice focus and the library is available.
  private void OpenConnectorEditor(FocusConnect connect)
  {
    // Without a pane view model nothing opens, so the popup stays closed.
    if (PaneViewModel is null)
    {
      return;
    }

    WorkspaceManager workspace = PaneViewModel.Workspace;
    Focus? from = workspace.FindFocus(connect.FromId);
    Focus? to = workspace.FindFocus(connect.ToId);
    // A missing endpoint shows "?" and a blank concept shows "Branch", so a connector whose target
    // is gone reads "Branch  →  ?".
    string subtitle = ConnectorEndpointLabel(from) + "  →  " + ConnectorEndpointLabel(to);
    // The accent comes from the source focus; a missing source passes null into InitialColor.
    IBrush accent = new SolidColorBrush(InitialColor(from?.Color.BodyColor), 1d);
    WorkspaceEditFieldVm reasonField = new(
      "Why does this connection happen?",
      connect.ConnectReason,
      text => Execute(new SetFocusConnectReasonCommand(workspace, connect, text)));

    // This stays null unless all four conditions hold, and then the editor has no outcomes
    // section.
    ConsequencesSectionVm? consequences = null;
    if (to is not null
      && to.Type == FocusType.Choice
      && PaneViewModel.Library is { } library
      && PaneViewModel.LibraryDefinitions is { } definitions)
    {
      // The first delegate reads connect.Consequences.Items on every call, so the section sees the
      // list as earlier commands have changed it. Each add, edit or remove builds a new command
      // per user action. The two remove delegates take a single id and a set of ids.
      consequences = new ConsequencesSectionVm(
        () => connect.Consequences.Items,
        library.Registry,
        library.OutcomeRegistry,
        consequence => Execute(new AddConnectorConsequenceCommand(
          () => workspace,
          definitions.FindOutcome,
          connect.Id,
          consequence,
          null,
          false)),
        consequenceId => Execute(new RemoveConnectorConsequenceCommand(workspace, connect.Id, consequenceId)),
        (consequenceId, replacement) => Execute(new EditConnectorConsequenceCommand(
          () => workspace,
          definitions.FindOutcome,
          connect.Id,
          consequenceId,
          replacement,
          false)),
        definitions,
        consequenceIds => Execute(new RemoveConnectorConsequenceCommand(workspace, connect.Id, consequenceIds)),
        null,
        null);
    }

    // When the connector has no reason card rect the anchor is null and the popup opens at the
    // pointer. With an anchor, the popup stays where it opened instead of following the camera.
    OpenWorkspaceEditor(
      new WorkspaceEditVm("Edit reason", subtitle, accent, reasonField, null, consequences, null, null),
      ReasonCardScreenRectFor(connect),
      anchorFollowsCamera: false);
  }

  // The root focus keeps its type; every other focus offers the type picker.
  private void OpenFocusEditor(Focus focus)
  {
    if (PaneViewModel is null)
    {
      return;
    }

    WorkspaceManager workspace = PaneViewModel.Workspace;
    WorkspaceEditFieldVm conceptField = new(
      "Set the branch concept.",
      focus.Concept,
      text => Execute(new SetFocusConceptCommand(workspace, focus, text)));
    FocusId? rootId = workspace.RootFocusId;
    // If the workspace has no root id, no focus matches and every focus gets the type picker.
    WorkspaceEditVm edit = rootId is { } root && root.Equals(focus.Id)
      ? new WorkspaceEditVm("Edit focus", string.Empty, null, conceptField, null, null, null, null)
      : new WorkspaceEditVm(
        "Edit focus",
        string.Empty,
        null,
        conceptField,
        null,
        null,
        focus.Type,
        type => CommitFocusType(workspace, focus, type));
    // No anchor rect, so this editor opens at the pointer.
    OpenWorkspaceEditor(edit, null, true);
  }

  // Turning a choice into a sequence drops the outcomes on its incoming
  // connectors; the user is told how many went and how to get them back.
  private void CommitFocusType(WorkspaceManager workspace, Focus focus, FocusType type)
  {
    // The count is taken before the type change runs, because the command drops these outcomes.
    // For example, incoming connectors with 1 and 2 outcomes give 3, and the message reads
    // "Removed 3 incoming connector outcomes". Every other type change counts 0.
    int droppedOutcomes = type == FocusType.Character && focus.Type == FocusType.Choice
      ? focus.Incoming.Items.Sum(connection => connection.Consequences.Items.Count)
      : 0;
    // No notice is shown if the command fails or nothing was dropped.
    if (!Execute(new SetFocusTypeCommand(workspace, focus, type)) || droppedOutcomes == 0)
    {
      return;
    }

    string plural = droppedOutcomes == 1 ? string.Empty : "s";
    PaneViewModel?.StatusNotifications?.Notify(
      $"Removed {droppedOutcomes} incoming connector outcome{plural}. Use Ctrl+Z to undo.");
  }

  private void OpenTimestampEditor(Timestamp timestamp)
  {
    if (PaneViewModel is null)
    {
      return;
    }

    WorkspaceManager workspace = PaneViewModel.Workspace;
    // The area is resolved once when the editor opens and then reused by the commit callback.
    WorkspaceTimestampArea area = TimestampAreaOf(timestamp);
    WorkspaceEditFieldVm textField = new(
      "Set the timestamp's displayed date/time.",
      timestamp.Text,
      text => Execute(new SetTimestampTextCommand(workspace, timestamp, area, text)));
    OpenWorkspaceEditor(
      new WorkspaceEditVm("Edit timestamp label", string.Empty, null, textField, null, null, null, null),
      null,
      true);
  }

  private void OpenSceneFieldsEditor(WorkspaceScene scene)
  {
    if (PaneViewModel is null)
    {
      return;
    }

    // Scene title and summary go through the pane view model's surface methods, not through
    // Execute. The callbacks assume PaneViewModel is still set when they run.
    SceneData sceneData = scene.Scene.Data;
    WorkspaceEditFieldVm titleField = new(
      "Title",
      sceneData.Title,
      text => PaneViewModel!.RenameSceneFromSurface(sceneData, text));
    WorkspaceEditFieldVm summaryField = new(
      "Summary",
      sceneData.Summary,
      text => PaneViewModel!.ReplaceSceneSummaryFromSurface(sceneData, text));
    OpenWorkspaceEditor(
      new WorkspaceEditVm("Edit title & summary", string.Empty, null, titleField, summaryField, null, null, null),
      CardScreenRectFor(scene),
      true);
  }

  private Rect? ReasonCardScreenRectFor(FocusConnect connect)
  {
    var camera = Camera;
    // The result is null without a camera or when the layer has no reason card for this connector.
    if (camera is null || !_workspaceLayer.TryGetReasonCardRect(connect, out var boxWorld))
    {
      return null;
    }

    // The world rect is mapped to screen coordinates using the camera's offset and scale.
    return ScreenDraw.ToScreen(boxWorld, camera.OffsetX, camera.OffsetY, camera.Scale);
  }

  private Rect? CardScreenRectFor(WorkspaceScene scene)
  {
    var camera = Camera;
    if (camera is null)
    {
      return null;
    }

    // The anchor is the scene's body area, taken from its bounds, not the full bounds.
    return ScreenDraw.ToScreen(
      WorkspaceHitboxes.BodyOf(scene.Bounds, scene),
      camera.OffsetX,
      camera.OffsetY,
      camera.Scale);
  }

  private static string FocusLabelOrFallback(Focus? focus)
  {
    return focus is not null ? FocusMenuLabel(focus) : "?";
  }

  private static string ConnectorEndpointLabel(Focus? focus)
  {
    if (focus is null)
    {
      return "?";
    }

    // A concept made only of whitespace counts as blank.
    return string.IsNullOrWhiteSpace(focus.Concept) ? "Branch" : focus.Concept;
  }

  // Opens the inline editor. With an anchor rect the popup sits below that
  // rect; without one it opens at the pointer.
  private void OpenWorkspaceEditor(WorkspaceEditVm edit, Rect? anchorScreenRect = null, bool anchorFollowsCamera = true)
  {
    if (PaneViewModel is null || _editorPopup is null)
    {
      return;
    }

    // Hover is ended and suppressed, and the hover reason popup is closed, so no hover UI shows
    // over the editor.
    _workspaceLayer.HandleHoverEnd();
    _workspaceLayer.HoverSuppressed = true;
    if (_hoverReasonPopup is not null)
    {
      _hoverReasonPopup.IsOpen = false;
    }

    // The active edit is set before the popup opens, so the popup finds its content in place.
    PaneViewModel.ActiveEdit = edit;
    _editorAnchorScreenRect = anchorScreenRect;
    // The editor follows the camera only when it has an anchor and the caller asked for that.
    _editorAnchorFollowsCamera = anchorScreenRect.HasValue && anchorFollowsCamera;
    if (anchorScreenRect is { } anchor)
    {
      // With bottom anchor and bottom gravity, the popup hangs just below the anchor rect.
      _editorPopup.Placement = PlacementMode.AnchorAndGravity;
      _editorPopup.PlacementAnchor = PopupAnchor.Bottom;
      _editorPopup.PlacementGravity = PopupGravity.Bottom;
      _editorPopup.PlacementRect = anchor;
    }
    else
    {
      _editorPopup.Placement = PlacementMode.Pointer;
    }

    _editorPopup.IsOpen = true;
    if (_editorTextBox is not null)
    {
      // Focus is posted at Input priority, so it runs later on the UI thread instead of inside
      // this call.
      Dispatcher.UIThread.Post(() => _editorTextBox.Focus(), DispatcherPriority.Input);
    }
  }

  // Closing commits the edit.
  private void CloseWorkspaceEditor()
  {
    // With no active edit this returns early, so a second close does nothing and commits nothing
    // twice.
    WorkspaceEditVm? edit = PaneViewModel?.ActiveEdit;
    if (edit is null)
    {
      return;
    }

    // All editor state is cleared and hover is re-enabled before Commit, so the commit runs with
    // the editor already closed.
    PaneViewModel!.ActiveEdit = null;
    _editorAnchorScreenRect = null;
    _editorAnchorFollowsCamera = false;
    if (_editorPopup is not null)
    {
      _editorPopup.IsOpen = false;
    }

    _workspaceLayer.HoverSuppressed = false;
    edit.Commit();
  }

  // Editor key handling. Esc and Enter close the editor; Shift+Enter passes
  // through so the editor can insert a newline.
  private void OnWorkspaceEditorKeyDown(object? sender, KeyEventArgs e)
  {
    switch (e.Key)
    {
      case Key.Escape:
        CloseWorkspaceEditor();
        e.Handled = true;
        break;

      // Only a plain Enter closes the editor. Shift+Enter is left unhandled.
      case Key.Enter when !e.KeyModifiers.HasFlag(KeyModifiers.Shift):
        CloseWorkspaceEditor();
        e.Handled = true;
        break;
    }
  }

  /// <summary>
  /// Test hooks expose the double-tap path and the editor controls without changing behaviour.
  /// </summary>
  internal bool TryOpenDoubleTapEditorForTests(double worldX, double worldY)
  {
    return TryOpenDoubleTapEditor(worldX, worldY);
  }

  internal Popup EditorPopupForTests => _editorPopup;
  internal TextBox EditorTextBoxForTests => _editorTextBox;
  internal TextBox EditorSecondaryTextBoxForTests => _editorSecondaryTextBox;
  internal WorkspaceEditVm? ActiveEditForTests => PaneViewModel?.ActiveEdit;

  // Deletes every selected scene and focus.
  private bool DeleteSelectedItems()
  {
    var vm = PaneViewModel;
    if (vm is null)
    {
      return false;
    }

    // Selected ids that no longer resolve to a focus are dropped by OfType.
    List<Focus> focuses = vm.SelectedFocusIds.Select(vm.Workspace.FindFocus).OfType<Focus>().ToList();
    List<WorkspaceScene> scenes = vm.Workspace.GetAllScenes()
      .Where(scene => vm.SelectedSceneIds.Contains(scene.Id))
      .ToList();
    return RemoveWorkspaceItems(scenes, focuses);
  }

  // Deletes a set of scenes and focuses. The root focus is never removed;
  // story focuses go through the cascade removal, background focuses are
  // removed one by one.
  private bool RemoveWorkspaceItems(
    IReadOnlyList<WorkspaceScene> scenes,
    IReadOnlyList<Focus> focuses)
  {
    WorkspaceCanvasViewModel? vm = PaneViewModel;
    // An empty request returns false without any feedback.
    if (vm is null || (scenes.Count == 0 && focuses.Count == 0))
    {
      return false;
    }

    FocusId? root = vm.Workspace.RootFocusId;
    // The root focus is filtered out. If the workspace has no root id, nothing is filtered.
    List<Focus> requested = focuses
      .Where(focus => root is not { } rootId || !focus.Id.Equals(rootId))
      .ToList();

    // This can only happen when the root was the only item requested, so the user is told why
    // nothing happened.
    if (requested.Count == 0 && scenes.Count == 0)
    {
      vm.ShowCommandFeedback("The root branch cannot be deleted. It is the story's single entry point.");
      return false;
    }

    List<Focus> backgroundFocuses = requested
      .Where(focus => vm.Workspace.IsBackgroundFocus(focus.Id))
      .ToList();
    List<FocusId> storyFocusIds = requested
      .Where(focus => !vm.Workspace.IsBackgroundFocus(focus.Id))
      .Select(focus => focus.Id)
      .ToList();
    // The cascade set is computed only when story focuses are present; otherwise an empty set is
    // used.
    IReadOnlySet<Guid> doomed = storyFocusIds.Count == 0
      ? new HashSet<Guid>()
      : Elvoro.Commands.AppDomain.Workspace.Focuses.CascadeRemoveFocusCommand
        .ComputeDoomedSet(vm.Workspace, storyFocusIds);
    // A doomed set no larger than the requested story focuses runs at once. For example, deleting
    // 2 story focuses with a doomed set of 2 runs here, while a doomed set of 5 goes to the
    // guarded path.
    if (doomed.Count <= storyFocusIds.Count)
    {
      // Timeline names are collected before the removal executes. They are reported only if the
      // removal succeeded and at least one name was found.
      IReadOnlyList<string> timelineNames = TimelineCasualtyNames(vm, doomed);
      bool removed = ExecuteItemRemoval(BuildItemRemoval(scenes, storyFocusIds, doomed, backgroundFocuses));
      if (removed && timelineNames.Count > 0)
      {
        vm.ShowCommandFeedback(TimelineCasualtyMessage(timelineNames));
      }

      return removed;
    }

    // Large downstream prune: hand over to the async guard.
    _ = RunFocusRemovalGuardedAsync(scenes, storyFocusIds, backgroundFocuses, doomed);
    return true;
  }

  // Display names of the timelines that reference the doomed focuses.
  // Affected-set query only; no command executed.
  private static IReadOnlyList<string> TimelineCasualtyNames(
    WorkspaceCanvasViewModel vm,
    IReadOnlySet<Guid> doomedFocusIds)
  {
    TimelineManager? timelines = vm.TimelineManager;
    if (timelines is null || doomedFocusIds.Count == 0)
    {
      return Array.Empty<string>();
    }

    // The doomed Guids are wrapped as FocusIds for the reference query.
    List<FocusId> doomed = doomedFocusIds.Select(id => new FocusId(id)).ToList();
    return Elvoro.Commands.AppDomain.Workspace.Timelines.TimelineReferenceScrub
      .AffectedEntries(timelines, doomed)
      .Select(entry => entry.CustomTitle)
      .ToList();
  }

  private static string TimelineCasualtyMessage(IReadOnlyList<string> timelineNames)
  {
    // One name gives "Also removed timeline “A”…", while three give "Also removed 3 timelines that
    // picked this choice: “A”, “B”, “C”."
    return timelineNames.Count == 1
      ? $"Also removed timeline “{timelineNames[0]}”. It picked this choice."
      : $"Also removed {timelineNames.Count} timelines that picked this choice: "
        + string.Join(", ", timelineNames.Select(name => $"“{name}”")) + ".";
  }

  // Scenes whose focus stays get their own removal commands; story focuses
  // go through one cascade command, background focuses each get their own.
  private Command BuildItemRemoval(
    IReadOnlyList<WorkspaceScene> scenes,
    IReadOnlyList<FocusId> storyFocusIds,
    IReadOnlySet<Guid> doomedStoryFocusIds,
    IReadOnlyList<Focus> backgroundFocuses)
  {
    WorkspaceCanvasViewModel? vm = PaneViewModel;
    if (vm is null)
    {
      // Without a view model an empty batch is returned instead of null.
      return new BatchCommand(Array.Empty<Command>());
    }

    // The departing set holds every doomed story focus plus every background focus being removed.
    HashSet<Guid> departingFocusIds = doomedStoryFocusIds.ToHashSet();
    foreach (Focus background in backgroundFocuses)
    {
      departingFocusIds.Add(background.Id.Value);
    }

    // Scenes whose focus is departing get no removal command of their own. Scenes with no focus
    // are excluded too.
    List<WorkspaceScene> explicitSceneRemovals = scenes
      .Where(scene =>
      {
        Focus? sceneFocus = vm.Workspace.GetSceneFocus(scene);
        return sceneFocus is not null && !departingFocusIds.Contains(sceneFocus.Id.Value);
      })
      .ToList();

    List<Command> commands = new(BuildSceneRemovalCommands(explicitSceneRemovals));
    if (storyFocusIds.Count > 0)
    {
      commands.Add(new CascadeRemoveFocusCommand(vm.Workspace, storyFocusIds, vm.TimelineManager));
    }

    foreach (Focus background in backgroundFocuses)
    {
      commands.Add(new RemoveBackgroundFocusCommand(vm.Workspace, background));
    }

    // A single command is returned unwrapped; zero or several commands are wrapped in a batch.
    return commands.Count == 1 ? commands[0] : new BatchCommand(commands);
  }

  // Runs the removal and clears the selection when it succeeds.
  private bool ExecuteItemRemoval(Command command)
  {
    if (!Execute(command))
    {
      return false;
    }

    // The selection is cleared only when the command succeeded.
    PaneViewModel?.ClearSceneSelection();
    PaneViewModel?.ClearFocusSelection();
    return true;
  }

  private async Task RunFocusRemovalGuardedAsync(
    IReadOnlyList<WorkspaceScene> scenes,
    IReadOnlyList<FocusId> storyFocusIds,
    IReadOnlyList<Focus> backgroundFocuses,
    IReadOnlySet<Guid> doomed)
  {
    try
    {
      // Awaiting inside try means any exception from confirmation or deletion is logged, not lost
      // with the discarded task.
      await ConfirmAndDeleteFocusesAsync(scenes, storyFocusIds, backgroundFocuses, doomed);
    }
    catch (Exception ex)
    {
      // A discarded-task exception here would vanish silently: no delete, no
      // feedback.
      Log.LogError("Focus removal dispatch failed ({ExceptionType})", ex.GetType().Name);
    }
  }
}
