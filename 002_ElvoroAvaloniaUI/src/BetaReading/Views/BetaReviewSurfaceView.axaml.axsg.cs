/*
 * Hosts a beta-review surface for a BetaReadingViewModel. Initialize subscribes to the model's
 * property changes, wires title-bar navigation and attaches editor panels; Detach undoes those
 * steps and first reverts any active span adjustment. Model changes are routed to RefreshIdentity,
 * RefreshModeToggles or a prose redraw. Annotation work runs through the annotate popup: choosing
 * a mark opens an action menu that leads to the comment composer or to span adjustment, and
 * closing the composer saves a changed comment. The internal ForTests members expose these parts
 * and let tests drive offsets directly.
 */
namespace Elvoro.AvaloniaUI.BetaReading.Views
{
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Linq;
	using Avalonia;
	using Avalonia.Controls;
	using Avalonia.Controls.Primitives;
	using Avalonia.Interactivity;
	using Avalonia.Layout;
	using Avalonia.Media;
	using AvaloniaEdit.Document;
	using Elvoro.AppDomain.BetaReading;
	using Elvoro.AvaloniaUI.BetaReading.ViewModels;
	using Elvoro.AvaloniaUI.Composition;
	using Elvoro.AvaloniaUI.Shared.Controls;
	using Elvoro.AvaloniaUI.Text.Editor;
	using Elvoro.AvaloniaUI.Text.Rendering;
	using Elvoro.AvaloniaUI.Writer;
	using Elvoro.AvaloniaUI.Writer.Panels;
	using Elvoro.Core.Text;

	#nullable disable
	public partial class BetaReviewSurfaceView : UserControl
	{
		/// <summary>
		/// Raised only through OnFullscreenRequested, with this view as sender and empty event
		/// args.
		/// </summary>
		public event EventHandler FullscreenRequested;

		/// <summary>
		/// Null before Initialize and after Detach, because both leave _model null.
		/// </summary>
		internal EditorPanelSlots PanelsForTests => _model?.ReviewPanels;

		internal Popup AnnotatePopupForTests => PartAnnotatePopup;

		internal Border AnnotatePopupCardForTests => PartAnnotatePopupCard;

		internal ProseEditor ManuscriptForTests => PartManuscript;

		internal IReadOnlyDictionary<BetaFeedbackReaction, ToggleButton> ReactionStampsForTests => _reactionStamps;

		internal Button AnnotateRemoveButtonForTests => PartAnnotateRemoveButton;

		/// <summary>
		/// Copies the picker's current rows into an array, so rows rebuilt later by ShowMarkPicker
		/// do not appear in an earlier result.
		/// </summary>
		internal IReadOnlyList<Button> MarkPickerRowsForTests => PartAnnotateMarkPicker.Children.OfType<Button>().ToArray();

		/// <summary>
		/// Throws instead of returning null, so a test fails clearly if the adjust layer was never
		/// created.
		/// </summary>
		internal AnnotationSpanAdjustLayer SpanAdjustLayerForTests =>
			_reviewSpanAdjustLayer ?? throw new InvalidOperationException("The review adjust layer has not been initialized.");

		internal bool MarkActionMenuVisibleForTests => PartMarkActionMenu.IsVisible;

		internal Button MarkActionMenuEditContentButtonForTests => PartMarkEditContentButton;

		internal Button MarkActionMenuAdjustSpanButtonForTests => PartMarkAdjustSpanButton;

		public Control ChromeRow => PartHeaderRow;

		internal void RightClickAtOffsetForTests(int offset)
		{
			// Clearing the editor selection and _pendingSelection first means the offer at the
			// offset starts with no selection in play.
			PartManuscript.ClearSelection();
			_pendingSelection = null;
			OfferAnnotatePillCore(offset);
		}

		internal Point? SpanAdjustBoundaryPointForTests(bool isEndHandle)
		{
			// For a mark with Start 10 and Length 5, the end handle maps to offset 15 and the
			// start handle to 10.
			BetaReviewAnnotationVm mark = ResolveSpanAdjustMark();
			if (mark is null)
			{
				return null;
			}

			int offset = isEndHandle ? mark.Start + mark.Length : mark.Start;
			return _reviewSpanAdjustLayer?.BoundaryScreenPointForTests(offset);
		}

		internal void DragMarkEdgeForTests(bool isEndHandle, int targetOffset)
		{
			// Does nothing when no mark resolves for span adjustment.
			if (ResolveSpanAdjustMark() is null)
			{
				return;
			}

			DragReviewSpanBoundaryTo(isEndHandle ? SpanBoundaryKind.End : SpanBoundaryKind.Start, targetOffset, false);
		}

		internal void CommitSpanAdjustForTests()
		{
			CommitReviewSpanAdjust();
		}

		internal void RevertSpanAdjustForTests()
		{
			RevertReviewSpanAdjust();
		}

		public void SetFocusMode(bool active)
		{
			PartPanels.SetFocusMode(active);
		}

		public void Initialize(BetaReadingViewModel model, IWindowFactory windowFactory, bool offerFullscreen)
		{
			ArgumentNullException.ThrowIfNull(model);
			// A repeat call with the same model returns early, so the PropertyChanged handler is
			// never attached twice.
			if (ReferenceEquals(_model, model))
			{
				return;
			}

			// A different model replaces the current one only after Detach has released it.
			Detach();
			_model = model;
			DataContext = model;
			model.PropertyChanged += OnModelPropertyChanged;
			PartTitleBar.PreviousCommand = model.PreviousReviewUnitCommand;
			PartTitleBar.NextCommand = model.NextReviewUnitCommand;
			PartTitleBar.SwitcherPlaceholder = "Switch scene…";
			PartPanelControls.ShowFullscreen = offerFullscreen;
			// Feedback panels come from ResolveFeedbackBoard, which creates one board per side and
			// reuses it.
			PartPanels.Attach(new EditorPanelContext(model.ReviewPanels, EditorSubjectKind.BetaReview)
			{
				WindowFactory = windowFactory,
				AspectBoardFactory = ResolveFeedbackBoard,
				AspectBoardContext = model,
			});
			// No property change is raised for the model's initial state, so the title bar and
			// toggles are filled here directly.
			RefreshIdentity();
			RefreshModeToggles();
		}

		public void Detach()
		{
			// Runs before _model is cleared, because the revert ends the resize preview through
			// _model.
			if (_reviewSpanAdjustment.IsActive)
			{
				RevertReviewSpanAdjust();
			}

			// The popup is closed while the model reference is still held.
			PartAnnotatePopup.IsOpen = false;
			if (_model is { } model)
			{
				model.PropertyChanged -= OnModelPropertyChanged;
			}

			_model = null;
			_pendingSelection = null;
			PartPanels.Detach();
			PartTitleBar.PreviousCommand = null;
			PartTitleBar.NextCommand = null;
			DataContext = null;
		}

		private void RevertReviewSpanAdjust()
		{
			if (!_reviewSpanAdjustment.IsActive)
			{
				return;
			}

			// Exits the adjustment first, then tells the layer to redraw, then ends the model's
			// preview, so each step sees the adjustment as inactive.
			_reviewSpanAdjustment.Exit();
			_reviewSpanAdjustLayer?.NotifyStateChanged();
			_model?.EndReviewMarkResizePreview();
			_spanAdjustOnlyAnnotationId = null;
			// The card is made visible again so the next popup opening shows it.
			PartAnnotatePopupCard.IsVisible = true;
			PartAnnotatePopup.IsOpen = false;
		}

		private void HideAnnotatePill()
		{
			PartAnnotatePill.IsVisible = false;
			PartAnnotateComment.IsVisible = false;
		}

		private void ShowMarkPicker(IReadOnlyList<BetaReviewAnnotationVm> marks)
		{
			// Rows are rebuilt from scratch on each call; with an empty list the picker ends up
			// hidden.
			PartAnnotateMarkPicker.Children.Clear();
			foreach (BetaReviewAnnotationVm mark in marks)
			{
				var row = new Button
				{
					HorizontalAlignment = HorizontalAlignment.Stretch,
					HorizontalContentAlignment = HorizontalAlignment.Left,
				};
				row.Classes.Add("nav-row");
				ToolTip.SetTip(row, "Edit this mark");

				var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
				content.Children.Add(new PhosphorIcon
				{
					Icon = "pencil-simple",
					FontSize = 12,
					VerticalAlignment = VerticalAlignment.Center,
				});
				content.Children.Add(new TextBlock
				{
					Text = mark.HoverSummary,
					TextTrimming = TextTrimming.CharacterEllipsis,
					MaxWidth = 240,
					VerticalAlignment = VerticalAlignment.Center,
				});
				row.Content = content;

				// Each handler captures its own loop variable, so every row opens the action menu
				// for its own mark.
				row.Click += (_, _) =>
				{
					PartManuscript.ClearSelection();
					OfferMarkActionMenu(mark);
				};
				PartAnnotateMarkPicker.Children.Add(row);
			}

			PartAnnotateMarkPicker.IsVisible = marks.Count > 0;
		}

		private void HideMarkPicker()
		{
			PartAnnotateMarkPicker.Children.Clear();
			PartAnnotateMarkPicker.IsVisible = false;
		}

		private void CloseAnnotateComposer()
		{
			// A null text box counts as empty, and the comment is saved only if it differs
			// ordinally from the text the composer opened with. A composer opened with an empty
			// comment and left blank writes nothing.
			if (_model is { } model && _pendingAnnotation is { } annotation)
			{
				string comment = PartAnnotateCommentBox.Text ?? string.Empty;
				if (!string.Equals(comment, _composerOpenedWithComment, StringComparison.Ordinal))
				{
					model.SetReviewMarkComment(annotation, comment);
				}
			}

			// Resets composer state and hides the picker and action menu, whether or not a comment
			// was saved.
			_pendingAnnotation = null;
			_composerOpenedWithComment = string.Empty;
			HideMarkPicker();
			HideMarkActionMenu();
		}

		private void OnRemoveMarkRequested(object sender, RoutedEventArgs e)
		{
			BetaReviewAnnotationVm annotation = _pendingAnnotation;
			if (annotation is null)
			{
				return;
			}

			// Pending state is cleared before removal, so a later CloseAnnotateComposer finds no
			// annotation and writes no comment for the removed mark.
			_pendingAnnotation = null;
			_composerOpenedWithComment = string.Empty;
			annotation.RemoveCommand.Execute(annotation);
			PartAnnotatePopup.IsOpen = false;
		}

		private Control ResolveFeedbackBoard(EditorPanelSide side, EditorPanelKind kind)
		{
			// Only the Feedback kind gets a board; for any other kind the panel host receives
			// null.
			if (kind != EditorPanelKind.Feedback)
			{
				return null;
			}

			if (_feedbackBoards.TryGetValue(side, out BetaFeedbackPanel board))
			{
				return board;
			}

			board = new BetaFeedbackPanel();
			_feedbackBoards[side] = board;
			return board;
		}

		private void OnModelPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// Property names are matched as literal strings; any other name is ignored.
			switch (e.PropertyName)
			{
				case "SelectedReviewUnit":
				case "ReviewPositionText":
					RefreshIdentity();
					break;
				case "IsReviewOverall":
					RefreshModeToggles();
					break;
				case "ReviewMarkWashes":
					PartManuscript.RedrawProse();
					break;
			}
		}

		private void RefreshIdentity()
		{
			BetaReadingViewModel model = _model;
			if (model is null)
			{
				return;
			}

			PartTitleBar.Title = model.SelectedReviewUnit?.Title ?? string.Empty;
			// With no review units, ItemsSource is set to null and navigation is hidden instead of
			// showing an empty list.
			PartTitleBar.ItemsSource = model.ReviewUnits.Count > 0 ? model.ReviewUnits : null;
			PartTitleBar.ShowNavigation = model.ReviewUnits.Count > 0;
		}

		private void RefreshModeToggles()
		{
			BetaReadingViewModel model = _model;
			if (model is null)
			{
				return;
			}

			PartReadingModeButton.IsChecked = model.IsReviewReading;
			PartOverallModeButton.IsChecked = model.IsReviewOverall;
			// Overall mode suppresses the side panels, and the panel controls are shown only in
			// reading mode.
			PartPanels.SetPanelsSuppressed(model.IsReviewOverall);
			PartPanelControls.ShowPanelControls = model.IsReviewReading;
		}

		private void OnSceneSwitchRequested(object sender, EntitySwitchRequestedEventArgs e)
		{
			// Entities that are not BetaReviewUnitVm are ignored, as are requests while no model
			// is attached.
			if (_model is { } model && e.Entity is BetaReviewUnitVm unit)
			{
				model.SelectedReviewUnit = unit;
			}
		}

		private void OnFullscreenRequested(object sender, EventArgs e)
		{
			FullscreenRequested?.Invoke(this, EventArgs.Empty);
		}

		private void OnReadingModeClick(object sender, RoutedEventArgs e)
		{
			_model?.ReturnToReviewCommand.Execute(null);
		}

		private void OnOverallModeClick(object sender, RoutedEventArgs e)
		{
			_model?.ShowReviewOverallCommand.Execute(null);
		}

		private void OnAnnotateDismissClick(object sender, RoutedEventArgs e)
		{
			PartAnnotatePopup.IsOpen = false;
		}

		private void OnAnnotatePopupClosed(object sender, EventArgs e)
		{
			CloseAnnotateComposer();
		}

		private void OnMarkEditContentClick(object sender, RoutedEventArgs e)
		{
			// Uses the mark recorded when the action menu was offered, and hides the menu before
			// opening the composer.
			BetaReviewAnnotationVm mark = _pendingActionMenuMark;
			if (mark is null)
			{
				return;
			}

			HideMarkActionMenu();
			OpenComposerForExistingMark(mark);
		}

		private void OnMarkAdjustSpanClick(object sender, RoutedEventArgs e)
		{
			// Uses the same recorded mark as the edit action, and hides the menu before span
			// adjustment starts.
			BetaReviewAnnotationVm mark = _pendingActionMenuMark;
			if (mark is null)
			{
				return;
			}

			HideMarkActionMenu();
			EnterSpanAdjustOnlyMode(mark);
		}

		private TextDocument GetManuscriptDocument()
		{
			return PartManuscript.Document;
		}

		private AnnotationSpanAdjustment GetReviewSpanAdjustment()
		{
			return _reviewSpanAdjustment;
		}

		private IReadOnlyList<ProseWashSpan> GetReviewMarkWashes()
		{
			// Returns an empty array when no model is attached or it has no washes, so callers
			// never receive null.
			return _model?.ReviewMarkWashes ?? Array.Empty<ProseWashSpan>();
		}
	}
}
