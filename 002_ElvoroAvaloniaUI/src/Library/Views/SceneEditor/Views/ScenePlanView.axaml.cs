/*
 * Code-behind for a scene plan panel. It supplies two text editors with documents from the scene
 * editor view model, adds right-click menus to the beat and potential lists, and keeps the scroll
 * position in the view model's view state. The constructor installs every handler. Attaching to
 * the visual tree restores the saved scroll offset and, once per instance, may collapse the notes
 * expander. Both deferred steps run on the UI dispatcher at Loaded priority, after layout has
 * sized the controls. The view model is read from DataContext on each use, so handlers that need
 * it return early or throw when it is absent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Elvoro.AppDomain.Text.Annotations;
using Elvoro.AvaloniaUI.Interactivity;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Scene;
using Elvoro.AvaloniaUI.Library.ViewModels.ViewState;
using Elvoro.AvaloniaUI.Shared.Flyouts;
using Elvoro.AvaloniaUI.Text.Editor;
using Elvoro.Core.Ids;

namespace Elvoro.AvaloniaUI.Library.Views.SceneEditor.Views;
public partial class ScenePlanView : UserControl
{
	/// <summary>
	/// Width below which the notes expander starts collapsed. It is compared with Bounds.Width, and
	/// the flag below limits that check to one run per view instance.
	/// </summary>
	private const double NarrowDefaultThreshold = 440d;
	private bool _narrowDefaultApplied;

	private SceneEditorViewModel? ViewModel => DataContext as SceneEditorViewModel;
	/// <summary>
	/// Right presses and context requests are caught in the tunnel phase, so these handlers run
	/// before any list item handles the event.
	/// </summary>
	public ScenePlanView() { InitializeComponent(); PartSummaryEditor.DocumentSource = ResolveSummaryDocument; PartNotesEditor.DocumentSource = ResolveNotesDocument; SceneScrollViewer.ScrollChanged += OnSceneScrollChanged; BeatsList.AddHandler(InputElement.PointerPressedEvent, OnListRightClickPointerPressed, RoutingStrategies.Tunnel, handledEventsToo: false); BeatsList.AddHandler(InputElement.ContextRequestedEvent, OnBeatContextRequested, RoutingStrategies.Tunnel | RoutingStrategies.Bubble, handledEventsToo: false); PotentialList.AddHandler(InputElement.PointerPressedEvent, OnListRightClickPointerPressed, RoutingStrategies.Tunnel, handledEventsToo: false); PotentialList.AddHandler(InputElement.ContextRequestedEvent, OnPotentialContextRequested, RoutingStrategies.Tunnel | RoutingStrategies.Bubble, handledEventsToo: false); AttachedToVisualTree += (_, _) => { BeginScrollRestore(); ApplyNarrowDefaultsOnce(); }; }
	private void OnCloseBeatEditor(object? sender, RoutedEventArgs e) { if (ViewModel is { } vm) vm.SelectedEventBeat = null; e.Handled = true; }
	/// <summary>
	/// Marking a right press handled stops the list's own press handling, which leaves the current
	/// selection in place for the context menu.
	/// </summary>
	private static void OnListRightClickPointerPressed(object? sender, PointerPressedEventArgs e) { if (sender is Control c && e.GetCurrentPoint(c).Properties.IsRightButtonPressed) e.Handled = true; }
	/// <summary>
	/// With three beats selected, right-clicking one of them offers "Delete 3 beats" for all three.
	/// Right-clicking an unselected beat targets only that beat. The event is marked handled only
	/// when a flyout is actually shown.
	/// </summary>
	private void OnBeatContextRequested(object? sender, ContextRequestedEventArgs e) { if (ViewModel is not { } vm || VisualTreeSearch.FindAncestorDataContext<BeatEditorViewModel>(e.Source) is not { } target) return; var selected = BeatsList.SelectedItems?.OfType<BeatEditorViewModel>().ToList() ?? []; var targets = selected.Count > 1 && selected.Contains(target) ? selected : [target]; var ids = targets.Select(beat => new BeatId(beat.Id)).ToList(); var label = ids.Count == 1 ? "Delete beat" : $"Delete {ids.Count} beats"; if (ContextFlyouts.Show(BeatsList, ContextFlyouts.Item(label, () => vm.RemoveBeatsWithToast(ids))) != null) e.Handled = true; }
	private void OnPotentialContextRequested(object? sender, ContextRequestedEventArgs e) { if (ViewModel is not { } vm || VisualTreeSearch.FindAncestorDataContext<ScenePotentialRowViewModel>(e.Source) is not { } target) return; var selected = PotentialList.SelectedItems?.OfType<ScenePotentialRowViewModel>().ToList() ?? []; var targets = selected.Count > 1 && selected.Contains(target) ? selected : [target]; var ids = targets.Select(row => row.LinkId).ToList(); var label = ids.Count == 1 ? "Remove potential" : $"Remove {ids.Count} potentials"; var items = new List<Control> { ContextFlyouts.Item("Open in Library", () => target.OpenCommand.Execute(null)), ContextFlyouts.Item("Open in window", () => vm.OpenPotentialInWindow(target.LinkId, this)), new Separator(), ContextFlyouts.Item(label, () => vm.RemovePotentials(ids)) }; if (ContextFlyouts.Show(PotentialList, items) != null) e.Handled = true; }
	/// <summary>
	/// Taps that land on a Button inside the row are ignored, so the button's own action does not
	/// also toggle comparison.
	/// </summary>
	private static void OnPotentialRowTapped(object? sender, TappedEventArgs e) { if (sender is not Control control || control.DataContext is not ScenePotentialRowViewModel row) return; if (VisualTreeSearch.FindAncestor<Button>(e.Source) != null) return; if (row.ToggleComparisonCommand.CanExecute(null)) row.ToggleComparisonCommand.Execute(null); e.Handled = true; }
	/// <summary>
	/// Used as the editor's DocumentSource callback. It throws rather than returning null when no
	/// scene editor is bound.
	/// </summary>
	private AvaloniaEdit.Document.TextDocument ResolveSummaryDocument(IAnnotatedText target) { ArgumentNullException.ThrowIfNull(target); return ViewModel?.GetSummaryDocument() ?? throw new InvalidOperationException("A Plan Summary editor requires a scene editor owner."); }
	private AvaloniaEdit.Document.TextDocument ResolveNotesDocument(IAnnotatedText target) { ArgumentNullException.ThrowIfNull(target); return ViewModel?.GetNotesDocument() ?? throw new InvalidOperationException("A Plan Notes editor requires a scene editor owner."); }
	private void OnSceneScrollChanged(object? sender, ScrollChangedEventArgs e) { if (ViewModel?.ViewState is not { } viewState) return; viewState.SceneScrollOffset = SceneScrollViewer.Offset.Y; }
	/// <summary>
	/// The save handler is detached while the offset is restored, so scroll changes raised during
	/// this restore are not written back. The finally block reattaches it even if setting the
	/// offset throws.
	/// </summary>
	private void BeginScrollRestore() { SceneScrollViewer.ScrollChanged -= OnSceneScrollChanged; Dispatcher.UIThread.Post(() => { try { if (ViewModel?.ViewState is { } viewState) SceneScrollViewer.Offset = new Vector(SceneScrollViewer.Offset.X, viewState.SceneScrollOffset); } finally { SceneScrollViewer.ScrollChanged += OnSceneScrollChanged; } }, DispatcherPriority.Loaded); }
	/// <summary>
	/// The flag is set before posting, so later attaches do not queue this again. Width 300
	/// collapses the expander even when notes exist, width 600 with notes keeps it open, and width
	/// 0 (not yet measured) does not count as narrow.
	/// </summary>
	private void ApplyNarrowDefaultsOnce() { if (_narrowDefaultApplied) return; _narrowDefaultApplied = true; Dispatcher.UIThread.Post(() => { var hasNotes = !string.IsNullOrWhiteSpace(ViewModel?.NotesEditor.EditorText); var narrow = Bounds.Width is > 0d and < NarrowDefaultThreshold; if (hasNotes && !narrow) return; NotesExpander.IsExpanded = false; }, DispatcherPriority.Loaded); }
}
