using System;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Reactive;
using Avalonia.Threading;
using AvaloniaEdit;
using AvaloniaEdit.Highlighting;
using AvaloniaEdit.Highlighting.Xshd;
using AvaloniaEdit.Rendering;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Elvoro.AppDomain.GlobalSupport;
using Elvoro.AvaloniaUI.Interactivity;
using Elvoro.AvaloniaUI.Shared.Controls;
using AssetKindS = Elvoro.AppDomain.GlobalSupport.Structures.AssetKind;
using System.Threading.Tasks;

namespace Elvoro.AvaloniaUI.SceneReading;

/// <summary>
/// Overview of a Scene: a heading with a scene-duration placard, the section's visual notes
/// (rendered via the shared <see cref="SceneReadCanvasRenderer"/>), then the scene's notebook as
/// a collapsible body. Used in the Info panel while a scene hub is focused.
/// </summary>
public partial class SceneReadView : UserControl
{
	public SceneReadView()
	{
		InitializeComponent();
		DataContext = this;
		// Tunnel routing lets this handler see presses before the child controls do.
		AddHandler(PointerPressedEvent, OnRelationGridPointerPressed, RoutingStrategies.Tunnel);
		// A relation drag setup may be queued while the group is collapsed or not yet laid out.
		// Both events retry it once layout allows.
		RelationsGroup.EffectiveIsExpandedChanged += (_, __) => FlushPendingRelationDragSetup();
		RelationsGroup.LayoutUpdated += (_, __) => FlushPendingRelationDragSetup();
		StageInTimeHost.PointerMoved += OnStageInTimePointerMoved;
		StageInTimeHost.PointerReleased += OnStageInTimePointerReleased;
		// Register Arc + Arrow custom avalonia-edit highlighting once so the DropDown script excerpts
		// in the "Body" section render with syntax coloring at matched proportions.
		EnsureCustomHighlightingRegistered();
	}

	private static bool _customHighlightingRegistered;

	private static void EnsureCustomHighlightingRegistered()
	{
		// The static flag keeps each name registered only once per process. If Load throws, the
		// flag stays false and the next construction tries again.
		if (_customHighlightingRegistered)
		{
			return;
		}
		// Resource names must match the embedded resource names exactly. A missing one throws
		// instead of silently leaving the editors without coloring.
		static IHighlightingDefinition Load(string resourceName)
		{
			var asm = typeof(SceneReadView).Assembly;
			using var stream = asm.GetManifestResourceStream(resourceName)
				?? throw new InvalidOperationException($"Embedded resource not found: {resourceName}");
			using var reader = System.Xml.XmlReader.Create(stream);
			return HighlightingLoader.Load(reader, HighlightingManager.Instance);
		}
		HighlightingManager.Instance.RegisterHighlighting(
			"Arc", new[] { ".arc" }, Load("Elvoro.AvaloniaUI.Assets.ArcSyntaxHighlighting.xshd"));
		HighlightingManager.Instance.RegisterHighlighting(
			"Arrow", new[] { ".arrow" }, Load("Elvoro.AvaloniaUI.Assets.ArrowSyntaxHighlighting.xshd"));
		_customHighlightingRegistered = true;
	}

	private ShellViewModel? _shell;
	private TimelineRefreshHub? _refreshHub;
	private Guid? _sceneId;
	private Guid? _expandedVisualNoteId;

	public SceneReadView(ShellViewModel shell, Guid sceneId, TimelineRefreshHub? refreshHub = null)
		: this()
	{
		_shell = shell;
		_refreshHub = refreshHub;
		_sceneId = sceneId;
		RelationEditProbe.WriteSync($"SceneReadView ctor sceneId={sceneId}");
		var scene = shell.CurrentSession?.Scenes.FirstOrDefault(s => s.Id == sceneId);
		ViewModel = new SceneReadViewModel(shell, scene?.Notebook, sceneId, scene?.ConvergenceEnabled == true);
		DataContext = this;
		// The view model loads in the background. The constructor does not wait for it.
		_ = ViewModel.InitializeAsync();
		// Becoming visible is another point where a queued drag setup can finally run.
		this.GetObservable(IsVisibleProperty).Subscribe(_ => FlushPendingRelationDragSetup());
		LocalizationService.Subscribe(ApplyLocalizedStrings);
		// The SceneReadView is the canonical view of a scene's structure (StoryBeats, VisualNotes,
		// source arcs). Locking the notebook columns here prevents stray drags/clicks from
		// reordering or deleting these artifacts — the user must go through Source Spine where
		// scroll math is already designed around beat-reordering.
		Notebook.ColumnsLocked = true;
		// Subscriptions are taken only when a hub is supplied and are released in
		// OnDetachedFromVisualTree.
		if (refreshHub is not null)
		{
			refreshHub.RendererChanged += OnExternalRendererChanged;
			refreshHub.SceneChanged += OnExternalSceneChanged;
		}
		AttachedToVisualTree += (_, __) =>
		{
			if (shell.Navigation.PendingConvergenceFocusSceneId == sceneId)
			{
				// Focus is posted at Background priority, so it runs after the pending layout and
				// render work.
				Dispatcher.UIThread.Post(TryFocusPendingConvergence, DispatcherPriority.Background);
			}
		};
	}

	/// <summary>
	/// Another scene's column or story beat changed (ShellViewModel.RefreshSketches). Rebuild this
	/// scene's canvas so its columns/slide-show reflect the new state without needing to reopen it.
	/// Cheap — it's just layout over already-loaded data (no file I/O). Scoped to this scene.
	/// </summary>
	private void OnExternalSceneChanged(Guid changedSceneId)
	{
		if (changedSceneId != _sceneId)
		{
			// Changes to other scenes are ignored.
			return;
		}
		_ = ViewModel.RefreshExternalLayoutAsync();
	}

	/// <summary>
	/// Another editor overwrote the shared awareness sketch / note links. Rematerialize our
	/// dedicated renderer from the library snapshot — but NEVER clobber an in-progress local edit
	/// of our own (they win or merge on the next Save; the sketch is last-writer-wins). Only a
	/// session still on the committed shared sketch is rendered from fresh annotation data.
	/// </summary>
	private void OnExternalRendererChanged()
	{
		if (ViewModel.IsCanvasDirty)
		{
			return;
		}
		if (!ViewModel.NoteRenderer.HasExternalIntegration)
		{
			return; // still editing locally; our renderer is already canonical
		}
		NoteCanvasHost.InvalidateVisual();
	}

	public ShellViewModel? Shell => _shell;

	/// <summary>
	/// A guid that changes whenever the scene this view renders is different from the last one
	/// it was bound to — i.e. the hosting surface navigated to a new scene/hub/map while reusing
	/// this same control instance. Consulted by <c>TimelineTabContent.SyncLocationItem</c> so the
	/// scene surface always gets a fresh render after open, instead of trusting the singleton's
	/// <see cref="Control.DataContext"/> assignment to reliably trigger a Bind per open (it
	/// occasionally doesn't, leaving a later-opened scene showing a previously-opened one's
	/// diagram).
	/// </summary>
	private Guid? _lastBoundSceneId;
	public Guid? LastBoundSceneId => _lastBoundSceneId;
	/// <summary>
	/// This hides DataContext with 'new' rather than overriding it. A set made through a
	/// StyledElement or Control reference goes straight to the base property and skips the tracking
	/// above.
	/// </summary>
	public new object? DataContext
	{
		get => base.DataContext;
		set
		{
			// The scene id is recorded only for a SceneReadViewModel whose scene differs from the
			// last one, so the id is stable while the same scene is rebound.
			if (value is SceneReadViewModel viewModel && viewModel.SceneId != _lastBoundSceneId)
			{
				_lastBoundSceneId = viewModel.SceneId;
			}
			base.DataContext = value;
		}
	}

	private async void OnShowOnTimelineClicked(object? sender, RoutedEventArgs e)
	{
		if (sender is not Button button || button.Tag is not Guid sceneId)
		{
			return;
		}
		if (_shell is { } shell)
		{
			// A Scene is a unit of work, not a navigation target. Read mode is only for
			// handing a Scene off to read; switching sessions via Show on Timeline would
			// be a destination jump that abandons the deliberate Read handoff. Open the
			// scene in the current session's Source Spine (visual-edit) instead.
			shell.Navigation.ScrollDocumentToSceneRequested?.Invoke(shell.CurrentSessionId, sceneId);
			return;
		}
	}

	/// <summary>
	/// This runs again on every language change, so sizing and padding are reapplied together with
	/// the text.
	/// </summary>
	private void ApplyLocalizedStrings()
	{
		ConvergenceToggleButton.Content = LocalizationService.GetString("SceneRead_ConvergenceLabel") ?? "Points of convergence";
		ConvergenceToggleButton.FontSize = 11;
		ConvergenceToggleButton.Padding = new Avalonia.Thickness(2, -3);
		ConvergenceToggleButton.MinHeight = 0;
		ToolTip.SetTip(ConvergenceToggleButton, LocalizationService.GetString("SceneRead_ConvergenceTooltip") ?? "Toggle this scene's convergence processing");

		ForAllButton.Content = LocalizationService.GetString("SceneRead_ForAll") ?? "All";
		ForAllButton.FontSize = 11;
		ForAllButton.Padding = new Avalonia.Thickness(2, -3);
		ForAllButton.MinHeight = 0;
		ToolTip.SetTip(ForAllButton, LocalizationService.GetString("SceneRead_ForAllTooltip") ?? "Apply this to every scene in the timeline");

		var heading = LocalizationService.GetString("SceneRead_HeadingLabel") ?? "Heading";
		var card = LocalizationService.GetString("SceneRead_CardLabel") ?? "Card";
		var kind = ViewModel.Heading.UseCardBackground ? card : heading;
		UseCardBackgroundText.Text = $"This section is a {kind}.";
		// The "mixed" class marks a card-background state that is neither fully on nor fully off.
		UseCardBackgroundText.Classes.Set("mixed", ViewModel.Heading.UseCardBackgroundIsMixed);
		ToolTip.SetTip(UseCardBackgroundToggle, LocalizationService.GetString("SceneRead_UseCardBackgroundTooltip") ?? "When on, this Section uses a card background.");

		NoteRenderer.ApplyLocalizedStaticText();
	}

	protected override void OnAttachedToVisualTree(VisualTreeEventArgs e)
	{
		base.OnAttachedToVisualTree(e);
		// Handlers removed on detach are taken again here. Removing first keeps a single
		// subscription when the constructor already added them.
		if (_refreshHub is not null)
		{
			_refreshHub.RendererChanged -= OnExternalRendererChanged;
			_refreshHub.SceneChanged -= OnExternalSceneChanged;
			_refreshHub.RendererChanged += OnExternalRendererChanged;
			_refreshHub.SceneChanged += OnExternalSceneChanged;
		}
		if (_shell is not null)
		{
			LocalizationService.Unsubscribe(ApplyLocalizedStrings);
			LocalizationService.Subscribe(ApplyLocalizedStrings);
		}
		// Only the view for the scene named by the pending convergence focus reacts to it.
		if (_shell?.Navigation.PendingConvergenceFocusSceneId == _sceneId)
		{
			Dispatcher.UIThread.Post(TryFocusPendingConvergence, DispatcherPriority.Background);
		}
	}

	protected override void OnDetachedFromVisualTree(VisualTreeEventArgs e)
	{
		// Hub handlers are removed on detach. A later reattach adds them back in
		// OnAttachedToVisualTree.
		if (_refreshHub is not null)
		{
			_refreshHub.RendererChanged -= OnExternalRendererChanged;
			_refreshHub.SceneChanged -= OnExternalSceneChanged;
		}
		base.OnDetachedFromVisualTree(e);
		LocalizationService.Unsubscribe(ApplyLocalizedStrings);
		// NOTE: we deliberately leave the SceneReadViewModel alive. Tab virtualization may detach
		// and reattach us within the same tab session, and disposing the VM here would invalidate
		// the bindings.
	}

	private Guid? _pendingRelationControlId;
	private bool _pendingRelationIsIncoming;

	private async Task<(bool Handled, string? Message)> HandleAddRelationFromTargeting(DocumentWindow window, Guid targetWindowId)
	{
		var sourceId = window.TargetingRelationLineId;
		var role = window.TargetingRelationLineIsForward;
		if (sourceId is null || role is null)
		{
			return (false, null);
		}
		if (Shell?.CurrentSessionId is not { } sessionId)
		{
			return (false, null);
		}
		var draftType = window.TargetingRelationLineRelationType ?? RelationType.Causal;
		// When no hub was injected, a throwaway hub is used and its change events reach no
		// listeners here.
		var palette = new PaletteAppService(Shell.Sessions, Shell.Sketch, _refreshHub ?? new TimelineRefreshHub());
		// User-drawn line from this editor — durable mapping, not file-only.
		var (sceneId, metadataRoot) = Shell.CurrentSession?.AsSceneLineContext() ?? default;
		switch (draftType)
		{
			case RelationType.Causal:
			{
				// A true role means the targeting window is the Cause. A false role swaps the
				// arguments so the targeting window becomes the Outcome. AddCausalArcAsync takes
				// the Cause first.
				if (role.Value)
				{
					var r = await palette.AddCausalArcAsync(sessionId, sourceId.Value, targetWindowId, targetMarkerId: null, sceneId: sceneId, metadataRoot: metadataRoot);
					if (!r.Ok || r.Value is null) return (true, r.Message);
				}
				else
				{
					var r = await palette.AddCausalArcAsync(sessionId, targetWindowId, sourceId.Value, targetMarkerId: null, sceneId: sceneId, metadataRoot: metadataRoot);
					if (!r.Ok || r.Value is null) return (true, r.Message);
				}
				return (true, null);
			}
			case RelationType.Associative:
			{
				if (role.Value)
				{
					// The letter comes from the relations as they stand now. Two adds made before
					// a refresh could therefore compute the same letter.
					var ln = new RelationLink(RelationType.Associative, sourceId.Value, targetWindowId, char.ToString(Associative.NextLetter(_documentWrapper())), RelationMode.AssocOut, null, null);
					var r = await palette.AddRelationAsync(sessionId, ln);
					if (!r.Ok) return (true, r.Message);
				}
				else
				{
					// In the reversed direction, the link is only added if the target window is
					// present on this canvas.
					var targetWindow = DocumentWindows.FirstOrDefault(w => w.Id == targetWindowId);
					if (targetWindow is null) return (true, null);
					var ln = new RelationLink(RelationType.Associative, targetWindowId, sourceId.Value, char.ToString(Associative.NextLetter(_documentWrapper())), RelationMode.AssocOut, null, null);
					var r = await palette.AddRelationAsync(sessionId, ln);
					if (!r.Ok) return (true, r.Message);
				}
				return (true, null);
			}
			case RelationType.Substantiative:
			{
				if (role.Value)
				{
					var ln = new RelationLink(RelationType.Substantiative, sourceId.Value, targetWindowId, "S", RelationMode.SubOut, null, null);
					var r = await palette.AddRelationAsync(sessionId, ln);
					if (!r.Ok) return (true, r.Message);
				}
				else
				{
					var ln = new RelationLink(RelationType.Substantiative, targetWindowId, sourceId.Value, "S", RelationMode.SubOut, null, null);
					var r = await palette.AddRelationAsync(sessionId, ln);
					if (!r.Ok) return (true, r.Message);
				}
				return (true, null);
			}
			// Any other relation type is reported as not handled, so the caller can fall back.
			default:
				return (false, null);
		}
		DocumentBase _documentWrapper() => new DocumentBase { Relations = Relations.ToList() };
	}

	private async Task HandleAddRelationTargetingCanceled(DocumentWindow window)
	{
		void ClearPending()
		{
			// Both fields are reset together so a later targeting run cannot inherit a stale
			// incoming flag.
			_pendingRelationControlId = null;
			_pendingRelationIsIncoming = false;
			WorkAreaRefreshAnnouncer.AnnounceIfActive();
		}

		// With no pending control or no current session there is nothing to create, but the
		// pending state is still reset so the next targeting run starts clean.
		if (_pendingRelationControlId is null || Shell?.CurrentSessionId is not { } sessionId)
		{
			ClearPending();
			return;
		}

		// If the pending control id already matches an existing relation, that relation exists, so
		// there is nothing to add and only the pending state is cleared.
		if (Relations.Any(r => r.Id == _pendingRelationControlId))
		{
			ClearPending();
			return;
		}

		var palette = new PaletteAppService(Shell.Sessions, Shell.Sketch, _refreshHub ?? new TimelineRefreshHub());
		// This relies on the scene id set by the parameterized constructor.
		var sourceHub = _sceneId!.Value;
		var docOut = new DocumentBase { Relations = Relations.ToList() };
		var letter = char.ToString(Associative.NextLetter(docOut));

		// Each matched arm builds a link with one open end. Incoming leaves From null and puts
		// this scene's hub on To, and outgoing does the reverse. Associative links take the next
		// free letter, and substantiative links always use "S".
		RelationLink newLink = _pendingRelationControlId.Value switch
		{
			var id when id == CubicRelationLine.AddAssociativeArcControlId && _pendingRelationIsIncoming => new RelationLink(RelationType.Associative, null, sourceHub, letter, RelationMode.AssocOut, null, null),
			var id when id == CubicRelationLine.AddAssociativeArcControlId && !_pendingRelationIsIncoming => new RelationLink(RelationType.Associative, sourceHub, null, letter, RelationMode.AssocOut, null, null),
			var id when id == CubicRelationLine.AddSubstantiativeArcControlId && _pendingRelationIsIncoming => new RelationLink(RelationType.Substantiative, null, sourceHub, "S", RelationMode.SubOut, null, null),
			var id when id == CubicRelationLine.AddSubstantiativeArcControlId && !_pendingRelationIsIncoming => new RelationLink(RelationType.Substantiative, sourceHub, null, "S", RelationMode.SubOut, null, null),
			_ => default!
		};

		// Causal arcs are not built here. They go through the dedicated causal branch below, which
		// needs both a parent id and a captured outcome id before it adds anything.
		if (newLink.Id != Guid.Empty)
		{
			await palette.AddRelationAsync(sessionId, newLink);
		}
		else if (_pendingRelationControlId.Value == CubicRelationLine.AddCausalArcControlId)
		{
			// Recreate pending causal relation direction from captured Outcome/Cause target id.
			if (window.TargetingCausalOutcome is { } target)
			{
				var directParentId = ResolveCausalDirectParentId(window.Id);
				if (directParentId is { } parentId)
				{
					var (lineSceneId, lineMetadataRoot) = Shell.CurrentSession?.AsSceneLineContext() ?? default;
					if (_pendingRelationIsIncoming)
					{
						// "Incoming" on the canvas = Cause. The right-clicked window IS the new Cause; pass the other hub
						// as the Outcome so backend resolution creates the Arc proximal = new Cause, distal = existing hub.
						await palette.AddCausalArcAsync(sessionId, parentId, target, targetMarkerId: null, sceneId: lineSceneId, metadataRoot: lineMetadataRoot);
					}
					else
					{
						// "Outgoing" on the canvas = Outcome. The right-clicked window IS the new Outcome; pass the other hub
						// as the Cause so backend resolution creates the Arc proximal = existing hub, distal = new Outcome.
						await palette.AddCausalArcAsync(sessionId, target, parentId, targetMarkerId: null, sceneId: lineSceneId, metadataRoot: lineMetadataRoot);
					}
				}
			}
		}

		ClearPending();
	}

	protected override void OnInitialized()
	{
		base.OnInitialized();
		// These are static hooks, so every new instance overwrites them. The most recently
		// initialized view receives all DocumentWindow relation callbacks.
		DocumentWindow.GlobalAddRelationRequested = AddRelationRequestedHandler;
		DocumentWindow.GlobalAddRelationTargetingChanged = AddRelationTargetingChangedHandler;
		DocumentWindow.GlobalEditContentRequested = EditContentRequestedHandler;
		// Each targeting session gets a fresh drag state, so no state carries over between drags.
		DocumentWindow.GlobalAddRelationTargetingSessionFactory = () => new RelationDragState();
		DocumentWindow.GlobalAddRelationTargetingCanceled = OnAddRelationTargetingCanceled;
		DocumentWindow.GlobalAddRelationFromTargeting = OnAddRelationFromTargeting;
		DocumentWindow.GlobalCanEditForAddRelationTarget = CanEditTargetForAddRelation;
		DocumentWindow.GlobalCanCreateRelationBetween = CanCreateRelationBetween;
		DocumentWindow.GlobalWindowMapper = ShellViewModel.GlobalWindowMapperHandler;

		// Isolated single-scene renderer: SceneReadView paints onto its own CompiledArtifacts, and its
		// relation arcs onto its own EmergentLine (scene-wide, shared by this scene's Sections) — never a
		// ComponentStory's artifacts or its emergent line.
		if (Notebook is SceneReadView.SceneNotebookHost notebookHost)
		{
			NoteRenderer = new SceneReadCanvasRenderer(notebookHost.NoteRenderer);
		}

		// Offset changes only move the canvas. Viewport or extent changes resize what is shown,
		// using the current viewport height.
		NoteScrollViewer.PropertyChanged += (_, e) =>
		{
			if (e.Property == ScrollViewer.OffsetProperty)
			{
				NoteRenderer.UpdateForScroll(NoteScrollViewer.Offset.Y);
			}
			else if (e.Property == ScrollViewer.ViewportProperty || e.Property == ScrollViewer.ExtentProperty)
			{
				NoteRenderer.UpdateForViewport(NoteScrollViewer.Viewport.Height);
			}
		};

		// This is a callback rather than a snapshot, so the renderer always reads the current
		// bounds.
		NoteRenderer.ScrollViewerSizeProvider = () => NoteScrollViewer.Bounds.Size;
		ApplyPersistentRendererSettings();
	}

	private void ApplyPersistentRendererSettings()
	{
		// Without story metadata, the renderer keeps its existing settings.
		var storyMetadata = CurrentStory?.Metadata;
		if (storyMetadata is null)
		{
			return;
		}
		var settings = EditorPreferences.Get().Renderer;
		// User preferences supply the defaults, and the story's own card and line metrics replace
		// the matching fields.
		NoteRenderer.Settings = settings with
		{
			CardHeightRatio = storyMetadata.CardHeightRatio,
			StandardCardWidth = storyMetadata.StandardCardWidth,
			AutoLongSentenceThreshold = storyMetadata.AutoLongSentenceThreshold,
			LineThickness = storyMetadata.LineThickness
		};
	}

	private void AddRelationRequestedHandler(object? sender, AddRelationRequestEventArgs e)
	{
		// While the banner is pinned open, further requests are ignored so the form is not
		// reopened over itself.
		if (sender is not DocumentWindow window || window.IsAddArcBannerPinnedOpen)
		{
			return;
		}

		window.ShowAddRelationForm(e.Place, e.RelationControlId, e.IsIncoming);
		window.IsAddArcBannerPinnedOpen = true;
	}

	private void AddRelationTargetingChangedHandler(object? sender, AddRelationTargetingChangedEventArgs e)
	{
		if (sender is not DocumentWindow window)
		{
			return;
		}

		// A null control id leaves the previous pending control and direction in place.
		if (e.RelationControlId is { } relationControlId)
		{
			_pendingRelationControlId = relationControlId;
			_pendingRelationIsIncoming = e.IsIncoming;
		}
	}

	private void EditContentRequestedHandler(object? sender, DocumentWindow.EditContentEventArgs e)
	{
		if (sender is not DocumentWindow window)
		{
			return;
		}
		// The anchor sits at the window's left edge plus TopMargin, and half the taller top tab
		// below its top edge. Tabs of 20 and 30 give top + 15.
		var origin = new Point(window.Rect.Left + DocumentWindow.TopMargin, window.Rect.Top + Math.Max(window.TopLeftTab.Height, window.TopRightTab.Height) / 2);
		var place = NoteRenderer.FlowPlaceToEditorPlace(origin);
		var styleSample = ResolveEditTabStyleSample(window, NoteScrollViewer.Offset);
		var tab = NoteRenderer.AddTab(place, window.Size.Width, e.Content ?? window.Content ?? "", e.Id, e.Color, e.IconShape, e.UnderlineOpacity, placement: null, alignFlowAxisToDropPoint: false, styleSample: styleSample);
		var documentWrapper = new DocumentBase { Tabs = Tabs.ToList() };
		window.AnchorAssociativeProximalForRelation(documentWrapper, Guid.Empty);
	}

	private bool CanEditTargetForAddRelation(Guid targetWindowId, RelationType type, bool isIncoming)
	{
		var targetingId = DocumentWindow.GlobalAddRelationTargetingInitiatorId;
		return CanCreateRelationFromCaptured(targetWindowId, type, isIncoming, targetingId);
	}

	private bool CanCreateRelationBetween(Guid targetWindowId, Guid? sourceWindowId, RelationType type, bool isOutgoing)
	{
		// The requester must be a window on this canvas, the target must be a target, note or hub
		// window, and the two must differ.
		if (sourceWindowId is not { } requesterId || DocumentWindows.All(w => w.Id != requesterId))
		{
			return false;
		}
		if (DocumentWindows.FirstOrDefault(w => w.Id == targetWindowId) is not { } targetWindow)
		{
			return false;
		}
		if (targetWindow.WindowType != WindowType.TargetWindow && targetWindow.WindowType != WindowType.Note && targetWindow.WindowType != WindowType.HubWindow)
		{
			return false;
		}
		if (targetWindowId == requesterId)
		{
			return false;
		}
		return CanCreateRelationFromCaptured(targetWindowId, type, !isOutgoing, requesterId);
	}

	private bool CanCreateRelationFromCaptured(Guid targetWindowId, RelationType type, bool isIncoming, Guid captured)
	{
		var existingRelations = Relations.ToList();
		switch (type)
		{
			case RelationType.Substantiative:
				// Substantiative duplicates are direction-sensitive. Only a SubOut link already
				// running the same way blocks a new one.
				return !(isIncoming
						? existingRelations.Any(r => r.HasMode(RelationMode.SubOut) && r.To == captured && r.From == targetWindowId)
						: existingRelations.Any(r => r.HasMode(RelationMode.SubOut) && r.From == captured && r.To == targetWindowId));
			case RelationType.Associative:
				// Associative duplicates are checked in both directions, so A to B blocks B to A
				// as well.
				return !existingRelations.Any(r => r.IsAssociative && ((r.From == captured && r.To == targetWindowId) || (r.From == targetWindowId && r.To == captured)));
			case RelationType.Causal:
				return CubicRelationLine.CanCreateCausalRelation(existingRelations, targetWindowId, isIncoming, captured);
			default:
				return false;
		}
	}

	private void OnAddRelationTargetingCanceled(object? sender, RelationTargetingContext e)
	{
		var window = sender as DocumentWindow;
		if (window is null)
		{
			window = DocumentWindows.FirstOrDefault(w => w.Id == e.SourceWindowId);
		}
		if (window is null)
		{
			return;
		}
		// The persistence step runs without being awaited, so cancellation returns to the UI at
		// once.
		_ = HandleAddRelationTargetingCanceled(window);
		// Targeting is cleared only when some targeting state is set. The canvas is redrawn either
		// way.
		if (window.TargetingRelationLineId is not null || window.TargetingRelationLineIsForward is not null || window.TargetingCausalOutcome != null)
		{
			window.ClearRelationTargeting();
		}
		RelationDrawCanvas.InvalidateVisual();
	}

	private async Task<(bool Handled, string? Message)> OnAddRelationFromTargeting(RelationTargetingContext ctx)
	{
		var sourceWindow = DocumentWindows.FirstOrDefault(w => w.Id == ctx.SourceWindowId);
		if (sourceWindow is null)
		{
			return (false, null);
		}
		var source = NoteRenderer.TreeGetTag(sourceWindow);
		var target = NoteRenderer.TreeGetTag(source, ctx.TargetWindowId);
		// Links are refused when either end is not resolved, and when a window would link to
		// itself.
		if (source is null || target is null || source == target) return (false, null);

		// Any link touching a hub goes through the app service first. If that path does not handle
		// it, for example a non-causal type, the result is "not handled" and the plain path is not
		// tried.
		if (source.WindowType == WindowType.HubWindow || target.WindowType == WindowType.HubWindow)
		{
			var r = await AddHubRelationViaAppServiceAsync(source, target, ctx);
			if (r.Handled)
			{
				return r;
			}
		}
		else
		{
			var isOrdinalArccomplishment = ctx.SelectedRelationType == RelationType.Causal
				&& (IsTargetWindow(source) || IsTargetWindow(target));
			// In edit mode the opcode is kept exactly as typed. Otherwise it goes through the
			// capitalization rule before being parsed.
			var finalOpcode = ctx.IsEditMode ? ctx.Opcode : ApplyCapitalizationRule(ctx.Opcode);
			var authoredId = ctx.IsEditMode ? UserFacingAuthoredRelationId.TryParse(finalOpcode) : null;
			if (authoredId is null)
			{
				authoredId = ctx.SelectedRelationType switch
				{
					RelationType.Causal when isOrdinalArccomplishment => (char)('A' + (Relations.Count(l => l.Type == RelationType.Causal) % 26)),
					RelationType.Associative => Associative.NextLetter(new DocumentBase { Relations = Relations.ToList() }),
					RelationType.Substantiative => 'S',
					_ => '?'
				};
			}

			var source1 = NoteRenderer.TreeGetTag(ctx.SourceWindowId);
			var target1 = NoteRenderer.TreeGetTag(ctx.TargetWindowId);
			if (source1 is not null && target1 is not null)
			{
				var r = await AddRelationAsync(source1, target1, ctx.SelectedRelationType, authoredId.Value, ctx.MarkModeOverride, ctx.GapOverride);
				if (r.Handled)
				{
					return r;
				}
			}
		}
		return (false, null);
	}

	/// <summary>
	/// &amp;&amp; binds tighter than ||. The result is true for a TargetWindow, or for a Note that
	/// has no OutcomeWindowId.
	/// </summary>
	private static bool IsTargetWindow(DocumentWindow? window)
		=> window?.WindowType == WindowType.TargetWindow
		|| window?.WindowType == WindowType.Note && window?.OutcomeWindowId is null;


	private async Task<(bool Handled, string? Message)> AddHubRelationViaAppServiceAsync(DocumentWindow source, DocumentWindow target, RelationTargetingContext ctx)
	{
		if (Shell?.CurrentSessionId is not { } sessionId)
		{
			return (false, null);
		}

		var palette = new PaletteAppService(Sessions, LibRead, _refreshHub ?? new TimelineRefreshHub());
		// User-drawn line from this editor — durable mapping, not file-only.
		var (sceneId, metadataRoot) = Shell.CurrentSession?.AsSceneLineContext() ?? default;
		switch (ctx.SelectedRelationType)
		{
			// Case order matters. Hub-to-hub is checked before the single-hub cases, which would
			// also match it.
			case RelationType.Causal when source.WindowType == WindowType.HubWindow && target.WindowType == WindowType.HubWindow:
			{
				var r = await palette.AddCausalArcAsync(sessionId, source.Id, target.Id, targetMarkerId: null, sceneId: sceneId, metadataRoot: metadataRoot);
				return (true, r.Ok ? null : r.Message);
			}

			case RelationType.Causal when target.WindowType == WindowType.HubWindow:
			{
				var r = await palette.AddCausalArcAsync(sessionId, source.Id, target.Id, targetMarkerId: null, sceneId: sceneId, metadataRoot: metadataRoot);
				return (true, r.Ok ? null : r.Message);
			}

			// When only the source is a hub, the arguments are swapped so the hub becomes the
			// Outcome.
			case RelationType.Causal when source.WindowType == WindowType.HubWindow:
			{
				var r = await palette.AddCausalArcAsync(sessionId, target.Id, source.Id, targetMarkerId: null, sceneId: sceneId, metadataRoot: metadataRoot);
				return (true, r.Ok ? null : r.Message);
			}
		}
		return (false, null);
	}

	private async Task<(bool Handled, string? Message)> AddRelationAsync(DocumentWindow source, DocumentWindow target, RelationType type, char letter, RelationMode? relationModeOverride, double? gapOverride)
	{
		if (Shell?.CurrentSessionId is not { } sessionId)
		{
			return (false, null);
		}

		var palette = new PaletteAppService(Sessions, LibRead, _refreshHub ?? new TimelineRefreshHub());
		// User-drawn line from this editor — durable mapping, not file-only.
		var (sceneId, metadataRoot) = Shell.CurrentSession?.AsSceneLineContext() ?? default;
		switch (type)
		{
			case RelationType.Causal:
			{
				bool newWindowIsOutcome;
				// Row 0 holds the types that can act as a causal anchor, and row 1 holds hubs
				// only. A link is refused when both ends are anchors. When exactly one end is an
				// anchor, that end decides which side the other window takes.
				WindowType[][] determiners = [[WindowType.HubWindow, WindowType.TargetWindow], [WindowType.HubWindow]];
				if (
					determiners[0].Contains(source.WindowType) && determiners[0].Contains(target.WindowType)
					|| determiners[1].Contains(source.WindowType) && determiners[1].Contains(target.WindowType)
				)
				{
					return (false, default);
				}
				else if (determiners[0].Contains(source.WindowType))
				{
					// The source is the anchor, so the target is passed first as the Cause and the
					// source second.
					newWindowIsOutcome = false;
				}
				else if (determiners[0].Contains(target.WindowType)) // Also covers targets that are hubs, which is also fine into the outcome logic.
				{
					newWindowIsOutcome = true;
				}
				else
				{
					return (false, default);
				}
				// AddCausalArcAsync takes the Cause first. When the new window is the Outcome, the
				// source is the Cause.
				var result = newWindowIsOutcome
					? await palette.AddCausalArcAsync(sessionId, source.Id, target.Id, targetMarkerId: null, sceneId: sceneId, metadataRoot: metadataRoot)
					: await palette.AddCausalArcAsync(sessionId, target.Id, source.Id, targetMarkerId: null, sceneId: sceneId, metadataRoot: metadataRoot);
				return (true, result.Ok ? null : result.Message);
			}

			case RelationType.Associative:
			{
				var srcId = source.Id;
				var tgtId = target.Id;
				// The caller's mode override wins. Without one, associative links default to
				// AssocOut.
				var mode = relationModeOverride ?? RelationMode.AssocOut;
				var ln = new RelationLink(RelationType.Associative, srcId, tgtId, char.ToString(letter), mode, null, gapOverride);
				var result = await palette.AddRelationAsync(sessionId, ln);
				return (true, result.Ok ? null : result.Message);
			}

			case RelationType.Substantiative:
			{
				var srcId = source.Id;
				var tgtId = target.Id;
				// The caller's mode override wins. Without one, substantiative links default to
				// SubOut.
				var mode = relationModeOverride ?? RelationMode.SubOut;
				var ln = new RelationLink(RelationType.Substantiative, srcId, tgtId, char.ToString(letter), mode, null, gapOverride);
				var result = await palette.AddRelationAsync(sessionId, ln);
				return (true, result.Ok ? null : result.Message);
			}

			default:
				return (false, null);
		}
	}

}
