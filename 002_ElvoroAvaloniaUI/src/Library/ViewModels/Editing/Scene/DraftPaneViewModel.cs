/*
 * Draft editor view model on top of the shared text editor base. It keeps six observable
 * collections in step with the owner's draft: comment rows, active and dismissed beat rows, name
 * suggestions, tag type choices and snapshot rows. Comment edits run through the transient
 * executor and are then handed to the registrar of the most recently attached document
 * registration, so a prose document must call RegisterDocumentUndoHandlers before comments can
 * change. Status, beat and snapshot changes go through the main execute delegate instead.
 * CommitDraft writes editor text and anchors back only when they differ, and
 * ReconcileCommentDeaths parks comments whose anchors vanished so they can be revived later.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.AppDomain.Text.Annotations;
using Elvoro.AppDomain.Text.Formatting;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AppDomain.Workspace.Items.Scenes.Draft;
using Elvoro.AppDomain.Settings;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Choices;
using Elvoro.AvaloniaUI.Composition;
using Elvoro.AvaloniaUI.Effects;
using Elvoro.AvaloniaUI.Library.ViewModels.Rows;
using Elvoro.AvaloniaUI.Library.ViewModels.ViewState;
using Elvoro.AvaloniaUI.Library.Views.SceneEditor.Draft;
using Elvoro.AvaloniaUI.Mvvm;
using Elvoro.AvaloniaUI.Text.Editor;
using Elvoro.AvaloniaUI.Text.Spelling;
using Elvoro.AvaloniaUI.Themes;
using Elvoro.AvaloniaUI.Writer.Panels;
using Elvoro.AppDomain.Workspace.Support.Enums;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Library;
using AvaloniaEdit.Document;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Contiguous.Identity;
using Elvoro.Core.Ids;
using Elvoro.Core.Text;
using Elvoro.VisualCore.Text;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Editing.Scene;

/// <summary>
/// Draft editor engine for a draft owner (a scene or another owner supplied through
/// <see cref="IDraftPaneOwner"/>): comments, snapshots, the beat scaffold and the
/// annotation inbox.
/// </summary>
public partial class DraftPaneViewModel : TextEditorViewModel, IAmbientRendererSource
{
	/// <summary>
	/// When null, the annotation inbox detects nothing and CreateTagForSuggestion always returns
	/// null.
	/// </summary>
	private readonly Func<string, TagType, TagId?>? _createTag;
	private readonly TagRegistry _registry;
	private readonly DraftDocumentStore _documentStore;
	/// <summary>
	/// Main-history executor, used for status, beat and snapshot commands; text and comment changes
	/// go through ExecuteTransient instead.
	/// </summary>
	private readonly Action<Command> _execute;
	/// <summary>
	/// Read lazily, so DeleteSnapshot can compare NextUndoSequence on the current manager before
	/// and after a delete.
	/// </summary>
	private readonly Func<CommandManager> _commandManager;
	private readonly Action _onHistoryChangedExternally;
	private readonly IDraftPaneOwner _owner;
	/// <summary>
	/// Set only by the scene constructor; for any other owner it stays null, which makes Scene
	/// throw and HasSceneSwitcher false.
	/// </summary>
	private SceneData? _scene;

	/// <summary>
	/// Starts from the settings value clamped to 360..1400, so a stored 2000 becomes 1400 and 200
	/// becomes 360.
	/// </summary>
	[ObservableProperty]
	private double _measure;

	/// <summary>
	/// A name must be detected at least this many times before it appears in the inbox; two
	/// mentions are not enough.
	/// </summary>
	private const int MinimumSuggestionMentions = 3;

	/// <summary>
	/// Holds upper-invariant names the user dismissed, so ordinal comparison matches regardless of
	/// the original casing; it lives only as long as this view model.
	/// </summary>
	private readonly HashSet<string> _dismissedUnmatchedNames = new(StringComparer.Ordinal);
	/// <summary>
	/// Comments removed because their anchors disappeared, keyed by id, so a later anchor can
	/// restore them with their original body, author, time and birth sequence.
	/// </summary>
	private readonly Dictionary<DraftCommentId, DraftComment> _diedComments = [];
	/// <summary>
	/// Acts as a stack: only the last entry supplies the comment undo registrar and snapshot
	/// restore executor, while disposing any entry removes it wherever it sits.
	/// </summary>
	private readonly List<DocumentUndoRegistration> _documentUndoRegistrations = [];

	/// <summary>
	/// Row collections are reconciled in place by id, so existing row instances bound in views
	/// survive refreshes.
	/// </summary>
	public ObservableCollection<DraftCommentRowVm> CommentRows { get; } = [];
	public ObservableCollection<DraftScaffoldRowVm> ScaffoldRows { get; } = [];
	public ObservableCollection<DraftScaffoldRowVm> DismissedRows { get; } = [];
	public ObservableCollection<AnnotationInboxSuggestionVm> AnnotationSuggestions { get; } = [];
	public ObservableCollection<TagTypePickerChoice> AnnotationTagTypeChoices { get; } = [];
	public ObservableCollection<DraftSnapshotRowVm> SnapshotRows { get; } = [];

	public DraftPaneViewModel(
		SceneData scene,
		TagRegistry registry,
		Action<Command> execute,
		Action<Command> executeTransient,
		Func<CommandManager> commandManager,
		ISettingsService settings,
		IThemeService themeService,
		IMutationEvents mutationEvents,
		IWriterService writerService,
		IWindowFactory windowFactory,
		ISpellChecker spellChecker,
		AmbientRenderer ambientRenderer,
		EditorViewState? viewState = null,
		DraftDocumentStore? documentStore = null,
		Func<string, TagType, TagId?>? createTag = null,
		IStatusNotificationService? statusNotifications = null,
		Action? onHistoryChangedExternally = null,
		LibraryManager? libraryManager = null,
		RecycleBin? libraryRecycleBin = null)
		: this(
			new SceneDraftPaneOwner(scene),
			TextEditorCapabilities.Draft,
			registry,
			execute,
			executeTransient,
			commandManager,
			settings,
			themeService,
			mutationEvents,
			writerService,
			windowFactory,
			spellChecker,
			ambientRenderer,
			viewState,
			documentStore,
			createTag,
			statusNotifications,
			onHistoryChangedExternally,
			libraryManager,
			libraryRecycleBin)
	{
		// Assigned after the chained constructor has done its initial rebuilds; those rebuilds
		// read the owner, not _scene.
		_scene = scene;
	}

	/// <summary>
	/// Engine constructor for any draft owner. Scene behavior stays at
	/// <see cref="SceneDraftPaneOwner"/>.
	/// </summary>
	public DraftPaneViewModel(
		IDraftPaneOwner owner,
		TextEditorCapabilities capabilities,
		TagRegistry registry,
		Action<Command> execute,
		Action<Command> executeTransient,
		Func<CommandManager> commandManager,
		ISettingsService settings,
		IThemeService themeService,
		IMutationEvents mutationEvents,
		IWriterService writerService,
		IWindowFactory windowFactory,
		ISpellChecker spellChecker,
		AmbientRenderer ambientRenderer,
		EditorViewState? viewState = null,
		DraftDocumentStore? documentStore = null,
		Func<string, TagType, TagId?>? createTag = null,
		IStatusNotificationService? statusNotifications = null,
		Action? onHistoryChangedExternally = null,
		LibraryManager? libraryManager = null,
		RecycleBin? libraryRecycleBin = null)
		: base(owner.Draft, registry, executeTransient, settings, mutationEvents, spellChecker,
			capabilities, statusNotifications, libraryManager, libraryRecycleBin)
	{
		_owner = owner;
		_registry = registry;
		_createTag = createTag;
		_execute = execute;
		_commandManager = commandManager;
		// Defaults to a no-op so the delete-toast undo callback can call it unconditionally.
		_onHistoryChangedExternally = onHistoryChangedExternally ?? (() => { });
		_documentStore = documentStore ?? new DraftDocumentStore();
		ThemeService = themeService ?? throw new ArgumentNullException(nameof(themeService));
		WriterService = writerService ?? throw new ArgumentNullException(nameof(writerService));
		WindowFactory = windowFactory ?? throw new ArgumentNullException(nameof(windowFactory));
		AmbientRenderer = ambientRenderer ?? throw new ArgumentNullException(nameof(ambientRenderer));
		_measure = Math.Clamp(settings.Current.DraftFocusMeasure, 360, 1400);
		ViewState = viewState;

		// Tag type choices are filled inside RefreshAnnotationInbox before suggestion rows are
		// built, because each row is handed that same collection.
		RebuildScaffold();
		ReconcileCommentRows();
		ReconcileSnapshotRows();
		RefreshAnnotationInbox();
		// Keeps the inbox current when annotations change, since already-annotated ranges are
		// passed to the detector and excluded.
		AnnotationsChanged += RefreshAnnotationInbox;
	}

	// --- Shared app services ---------------------------------------------

	/// <summary>Theme service.</summary>
	public IThemeService ThemeService { get; }

	/// <summary>Writer service.</summary>
	public IWriterService WriterService { get; }

	/// <summary>Window factory.</summary>
	public IWindowFactory WindowFactory { get; }

	/// <summary>Effect-switch target.</summary>
	public AmbientRenderer AmbientRenderer { get; }

	/// <summary>Per-draft view-state slot.</summary>
	internal EditorViewState? ViewState { get; }

	/// <summary>The scene backing this draft pane. Throws if the pane is not backed by a
	/// scene; callers that need the soft variant use <see cref="SceneOrNull"/>.</summary>
	public SceneData Scene => _scene ?? throw new InvalidOperationException("This draft pane is not backed by a scene.");

	/// <summary>The scene backing this draft pane, or <c>null</c> when there is none.</summary>
	public SceneData? SceneOrNull => _scene;

	/// <summary>
	/// True only when built through the scene constructor.
	/// </summary>
	public bool HasSceneSwitcher => _scene is not null;

	/// <summary>Owner entity Id.</summary>
	public Guid EntityId => _owner.Id;

	/// <summary>Owner title — tab label, window title, and tab-matching fallback.</summary>
	public string Title => _owner.Title;

	/// <summary>Scene editor that has claimed this draft pane, if any.</summary>
	public SceneEditorViewModel? SceneEditor { get; internal set; }

	/// <summary>Active editor owner of this draft pane.</summary>
	internal EditorHistoryViewModelBase? OwningEditor { get; set; }

	/// <summary>Panel host slots owned by the editor containing this draft pane.</summary>
	internal EditorPanelSlots Panels =>
		this.OwningEditor?.Panels
		?? throw new InvalidOperationException("This draft pane has no owning editor to arrange panels for.");

	public IReadOnlyList<DraftComment> Comments => _owner.Draft.Comments.Items;

	/// <summary>
	/// Raised by hand after inbox changes because it derives from the collection count: one
	/// suggestion reads "1 name", three read "3 names".
	/// </summary>
	public string AnnotationSuggestionCountText =>
		AnnotationSuggestions.Count == 1 ? "1 name" : $"{AnnotationSuggestions.Count} names";

	/// <summary>
	/// Empty at zero; otherwise the count in parentheses, for example "(2)".
	/// </summary>
	public string AnnotationInboxCountText =>
		AnnotationSuggestions.Count == 0 ? string.Empty : $"({AnnotationSuggestions.Count})";

	public string WordCountText
	{
		get
		{
			// Recounts the whole text on every read; the getter is re-queried whenever EditorText
			// changes, through the OnPropertyChanged override.
			int count = WordCounter.Count(EditorText);
			return count == 1 ? "1 word" : $"{count} words";
		}
	}

	/// <summary>
	/// The N0 format groups digits in the current culture, for example 12345 words as "12,345".
	/// </summary>
	public string DraftStatusNudgeText =>
		$"{WordCounter.Count(EditorText):N0} words · promote to Draft?";

	public bool ShowDraftStatusNudge
	{
		get
		{
			// Shown only for owners with scene facts, when the nudge has not been dismissed and
			// the promotion rule accepts the Outline flag and current word count.
			IDraftSceneFacts? facts = _owner.SceneFacts;
			return facts is not null
				&& !facts.DraftStatusNudgeDismissed
				&& DraftStatusNudgeRules.ShouldSuggestDraftPromotion(
					isOutline: facts.Status == SceneStatus.Outline,
					wordCount: WordCounter.Count(EditorText));
		}
	}

	/// <summary>
	/// Moves the owner scene to <see cref="SceneStatus.Draft"/>.
	/// </summary>
	[RelayCommand]
	private void PromoteToDraft()
	{
		IDraftSceneFacts? facts = _owner.SceneFacts;
		// Owners without scene facts have no status, so the command does nothing.
		if (facts is null) return;

		_execute(facts.CreateSetStatusCommand(SceneStatus.Draft));
		// Raised explicitly because a status change does not pass through the EditorText hook that
		// normally refreshes the nudge.
		OnPropertyChanged(nameof(ShowDraftStatusNudge));
	}

	[RelayCommand]
	private void DismissDraftStatusNudge()
	{
		IDraftSceneFacts? facts = _owner.SceneFacts;
		if (facts is null) return;

		_execute(facts.CreateSetDraftStatusNudgeDismissedCommand(true));
		OnPropertyChanged(nameof(ShowDraftStatusNudge));
	}

	/// <summary>
	/// The attached document supplies two delegates: one receives executed comment commands, the
	/// other executes snapshot restores. The latest registration wins until it is disposed.
	/// </summary>
	public IDisposable RegisterDocumentUndoHandlers(Action<Command> registrar, Action<Command> snapshotRestoreExecutor)
	{
		ArgumentNullException.ThrowIfNull(registrar);
		ArgumentNullException.ThrowIfNull(snapshotRestoreExecutor);

		DocumentUndoRegistration registration = new(this, registrar, snapshotRestoreExecutor);
		_documentUndoRegistrations.Add(registration);
		return registration;
	}

	private Action<Command>? CommentUndoRegistrar =>
		_documentUndoRegistrations.Count == 0
			? null
			: _documentUndoRegistrations[^1].Registrar;

	private Action<Command>? SnapshotRestoreExecutor =>
		_documentUndoRegistrations.Count == 0
			? null
			: _documentUndoRegistrations[^1].SnapshotRestoreExecutor;
	public bool HasSnapshots => _owner.Draft.Snapshots.Items.Count > 0;

	public AvaloniaEdit.Document.TextDocument GetDraftDocument(IAnnotatedText target)
	{
		return _documentStore.GetDocument(target);
	}

	public event Action? CommentsChanged;
	public event Action<DraftCommentId>? ScrollToCommentRequested;

	protected override void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
	{
		base.OnPropertyChanged(e);

		// Only EditorText fans out to derived properties; the nested notifications for those names
		// stop at this guard.
		if (e.PropertyName != nameof(EditorText))
			return;

		OnPropertyChanged(nameof(WordCountText));
		OnPropertyChanged(nameof(DraftStatusNudgeText));
		OnPropertyChanged(nameof(ShowDraftStatusNudge));
	}

	internal void CommitDraft(
		string text,
		IReadOnlyList<TextAnnotationAnchor> anchors,
		IReadOnlyList<DraftCommentAnchor> commentAnchors,
		IReadOnlyList<FormatSpanAnchor> formatAnchors)
	{
		bool textChanged = !string.Equals(text, _owner.Draft.Text, StringComparison.Ordinal);
		// An anchor whose id matches no existing domain item counts as unchanged, so only
		// positions of items that still exist are compared. For example, an annotation at 10 with
		// length 5 against an anchor at 12 with length 5 counts as changed.
		bool anchorsChanged = !anchors.All(anchor =>
			_owner.Draft.Annotations.Items.FirstOrDefault(annotation => annotation.Id == anchor.AnnotationId) is not { } annotation
			|| annotation.Start == anchor.Start && annotation.Length == anchor.Length);
		bool commentAnchorsChanged = !commentAnchors.All(anchor =>
			_owner.Draft.Comments.Items.FirstOrDefault(comment => comment.Id == anchor.CommentId) is not { } comment
			|| comment.Start == anchor.Start && comment.Length == anchor.Length);
		bool formatAnchorsChanged = !formatAnchors.All(anchor =>
			_owner.Draft.Formats.Items.FirstOrDefault(format => format.Id == anchor.Id) is not { } format
			|| format.Start == anchor.Start && format.Length == anchor.Length);

		// Nothing differs, so no command is issued at all.
		if (!textChanged && !anchorsChanged && !commentAnchorsChanged && !formatAnchorsChanged)
			return;

		ExecuteTransient(_owner.CreateSetTextCommand(text, anchors, commentAnchors, formatAnchors));
		// New text can change which names the detector finds, so the inbox is recomputed.
		RefreshAnnotationInbox();
	}

	[RelayCommand]
	public void RefreshAnnotationInbox()
	{
		// Untagged annotations are passed with TagId.None, so their ranges still count as covered.
		List<AnnotationSuggestionTag> tagCatalogue = TagChoices
			.Select(choice => new AnnotationSuggestionTag(choice.Id, choice.Name))
			.ToList();
		List<ExistingAnnotationRange> existingRanges = Annotations
			.Select(annotation => new ExistingAnnotationRange(
				annotation.TagId ?? TagId.None,
				annotation.Start,
				annotation.Length))
			.ToList();

		CollectionSync.SyncInPlace(AnnotationTagTypeChoices,
			_registry.Types.Items
				.OrderBy(type => type.Name)
				.Select(type => new TagTypePickerChoice(type))
				.ToList());

		List<string> surfaceNames = NoteChoices.Select(choice => choice.Name).ToList();

		// Detector hits are grouped by trimmed mention text, ignoring case. The key is uppercased
		// as the identity, and the first mention's spelling is what the row shows. Groups are then
		// filtered by dismissal and minimum count, and sorted by count descending, then by name.
		// For example, "Mara", "mara " and "MARA" form "MARA" with count 3, shown as "Mara".
		List<UnmatchedNameGroup> unmatchedGroups = _createTag is null
			? []
			: AnnotationSuggestionDetector.FindUnknownProperNouns(
					EditorText,
					tagCatalogue,
					existingRanges,
					surfaceNames)
				.GroupBy(suggestion => suggestion.MentionText.Trim(), StringComparer.OrdinalIgnoreCase)
				.Select(group => new UnmatchedNameGroup(
					NormalizedName: group.Key.ToUpperInvariant(),
					DetectedName: group.First().MentionText,
					OccurrenceCount: group.Count()))
				.Where(group => !_dismissedUnmatchedNames.Contains(group.NormalizedName))
				.Where(group => group.OccurrenceCount >= MinimumSuggestionMentions)
				.OrderByDescending(group => group.OccurrenceCount)
				.ThenBy(group => group.DetectedName, StringComparer.OrdinalIgnoreCase)
				.ToList();

		// Matched by normalized name, so an existing row instance is reused and only its count
		// updated; new rows share AnnotationTagTypeChoices.
		CollectionSync.ReconcileById(
			AnnotationSuggestions,
			unmatchedGroups,
			group => group.NormalizedName,
			row => row.NormalizedName,
			group => new AnnotationInboxSuggestionVm(
				group.NormalizedName,
				group.DetectedName,
				group.OccurrenceCount,
				AnnotationTagTypeChoices),
			(group, row) =>
			{
				row.SyncFromDomain(group.OccurrenceCount);
				return row;
			});

		OnPropertyChanged(nameof(AnnotationSuggestionCountText));
		OnPropertyChanged(nameof(AnnotationInboxCountText));
	}

	public void DismissAnnotationSuggestion(AnnotationInboxSuggestionVm suggestion)
	{
		// Remembering the name keeps it hidden on later refreshes even if its mention count keeps
		// rising.
		_dismissedUnmatchedNames.Add(suggestion.NormalizedName);
		AnnotationSuggestions.Remove(suggestion);
		OnPropertyChanged(nameof(AnnotationSuggestionCountText));
		OnPropertyChanged(nameof(AnnotationInboxCountText));
	}

	public TagId? CreateTagForSuggestion(AnnotationInboxSuggestionVm suggestion)
	{
		// Returns null when no type is chosen, no creator exists, or the edited name is blank
		// after trimming; otherwise passes the trimmed name on.
		if (suggestion.SelectedTagType is null || _createTag is null)
			return null;

		string displayName = suggestion.EditableName.Trim();
		return displayName.Length == 0
			? null
			: _createTag(displayName, suggestion.SelectedTagType.Type);
	}

	private readonly record struct UnmatchedNameGroup(
		string NormalizedName,
		string DetectedName,
		int OccurrenceCount);

	public void AddComment(string body, int start, int length, Action<Command>? registerUndo = null)
	{
		// Stamped with UTC now and the draft's next birth sequence. An explicit registerUndo takes
		// precedence over the attached registrar; with neither, this throws before executing.
		ExecuteCommentCommand(
			new IdentityAddCommand<DraftComment>(
				() => _owner.Draft.Comments,
				[new DraftComment(body, DateTime.UtcNow, start, length, _owner.Draft.NextBirthSequence())]),
			RequireDocumentUndoRegistrar(registerUndo));
	}

	public void EditCommentBody(DraftCommentId commentId, string body)
	{
		DraftComment? comment = FindComment(commentId);
		if (comment is null)
			return;

		// An identical body, compared ordinally, issues no command and so leaves no undo entry.
		if (string.Equals(comment.Body, body, StringComparison.Ordinal))
			return;

		ReplaceComment(comment, body, comment.Resolved);
	}

	public void SetCommentResolved(DraftCommentId commentId, bool resolved)
	{
		DraftComment? comment = FindComment(commentId);
		if (comment is null)
			return;

		// No command when the flag already matches.
		if (comment.Resolved == resolved)
			return;

		ReplaceComment(comment, comment.Body, resolved);
	}

	public void RemoveComment(DraftCommentId commentId)
	{
		// No existence check here: if the remove does not execute, ExecuteCommentCommand neither
		// registers undo nor refreshes rows.
		ExecuteCommentCommand(new IdentityRemoveCommand<DraftComment>(
			() => _owner.Draft.Comments,
			[commentId.Value]), RequireDocumentUndoRegistrar());
	}

	/// <summary>
	/// Runs in two phases through the transient executor, without undo registration. First, live
	/// anchors whose comment is missing but parked are re-added at the anchor's new position,
	/// keeping their id. Then died ids that still exist are parked and removed. Reviving first
	/// means a comment can be restored and parked again in one call.
	/// </summary>
	public void ReconcileCommentDeaths(
		IReadOnlyCollection<DraftCommentId> diedCommentIds,
		IReadOnlyList<DraftCommentAnchor> liveAnchors)
	{
		List<DraftComment>? revived = null;
		foreach (DraftCommentAnchor anchor in liveAnchors)
		{
			// A comment already present needs no revival.
			if (FindComment(anchor.CommentId) is not null)
				continue;
			if (!_diedComments.TryGetValue(anchor.CommentId, out DraftComment? died))
				continue;

			revived ??= [];
			revived.Add(new DraftComment(
				died.Id,
				died.Body,
				died.Author,
				died.CreatedAt,
				died.Resolved,
				anchor.Start,
				anchor.Length,
				died.BirthSequence));
		}

		if (revived is not null)
		{
			ExecuteTransient(new IdentityAddCommand<DraftComment>(
				() => _owner.Draft.Comments,
				revived));
			foreach (DraftComment comment in revived)
				_diedComments.Remove(comment.Id);
			ReconcileCommentRows();
		}

		if (diedCommentIds.Count == 0)
			return;

		List<DraftCommentId>? removedIds = null;
		foreach (DraftCommentId id in diedCommentIds)
		{
			DraftComment? comment = FindComment(id);
			if (comment is null)
				continue;

			// Overwrites any older parked copy with the current state.
			_diedComments[id] = comment;
			(removedIds ??= []).Add(id);
		}

		if (removedIds is not null)
		{
			ExecuteTransient(new IdentityRemoveCommand<DraftComment>(
				() => _owner.Draft.Comments,
				removedIds.Select(id => id.Value).ToList()));
			ReconcileCommentRows();
		}
	}

	public bool CommentExistsOrPendingRevival(DraftCommentId commentId)
	{
		// True for live comments and for parked ones that may still come back.
		return FindComment(commentId) is not null || _diedComments.ContainsKey(commentId);
	}

	public void RequestScrollToComment(DraftCommentId commentId)
	{
		ScrollToCommentRequested?.Invoke(commentId);
	}

	public event Action<DraftCommentId, bool>? SelectCommentRequested;

	public void RequestSelectComment(DraftCommentId commentId, bool openPanel)
	{
		// Selection is exclusive: every row other than the matching one is deselected.
		foreach (DraftCommentRowVm row in CommentRows)
			row.IsSelected = row.CommentId == commentId;
		SelectCommentRequested?.Invoke(commentId, openPanel);
	}

	public bool UndoDocumentCommentCommand(Command command)
	{
		// The bridge lets the transient executor run the command's Undo; the result is always
		// true, and rows are refreshed and listeners told.
		ExecuteTransient(new ProseEditorViewModel.CommandResultBridgeCommand(command, command.Undo));
		OnCommentsMutated();
		return true;
	}

	public bool RedoDocumentCommentCommand(Command command)
	{
		// Same as undo but replays the command's Execute.
		ExecuteTransient(new ProseEditorViewModel.CommandResultBridgeCommand(command, command.Execute));
		OnCommentsMutated();
		return true;
	}

	private DraftComment? FindComment(DraftCommentId commentId) =>
		_owner.Draft.Comments.Items.FirstOrDefault(comment => comment.Id == commentId);

	private void ReplaceComment(DraftComment comment, string body, bool resolved)
	{
		ExecuteCommentCommand(
			new IdentityReplaceCommand<DraftComment>(
				() => _owner.Draft.Comments,
				comment.Id.Value,
				new DraftComment(
					comment.Id,
					body,
					comment.Author,
					comment.CreatedAt,
					resolved,
					comment.Start,
					comment.Length,
					comment.BirthSequence)),
			RequireDocumentUndoRegistrar());
	}

	private void OnCommentsMutated()
	{
		ReconcileCommentRows();
		CommentsChanged?.Invoke();
	}

	private void ReconcileCommentRows()
	{
		// Each new row is bound to this view model's edit, resolve, remove and scroll methods, so
		// row actions return here.
		CollectionSync.ReconcileById(
			CommentRows,
			_owner.Draft.Comments.Items,
			comment => comment.Id,
			row => row.CommentId,
			comment => new DraftCommentRowVm(
				comment.Id,
				comment.Body,
				comment.CreatedAt,
				comment.Resolved,
				EditCommentBody,
				SetCommentResolved,
				RemoveComment,
				RequestScrollToComment) { AnchorPreview = AnchorPreviewOf(comment) },
			(comment, row) =>
			{
				row.SyncFromDomain(comment.Body, comment.CreatedAt, comment.Resolved);
				row.AnchorPreview = AnchorPreviewOf(comment);
				return row;
			});
	}

	/// <summary>
	/// The draft text under the comment's anchor on one line, clipped to
	/// <see cref="AnchorPreviewLength"/> characters; an anchor past the text end reads empty.
	/// </summary>
	private string AnchorPreviewOf(DraftComment comment)
	{
		// Indices are clamped to the text: with 20 characters, Start 25 gives an empty preview,
		// and Start 15 with Length 10 yields 5 characters. Line breaks become spaces; anything
		// over 60 characters is cut to 60, trimmed at the end and followed by an ellipsis.
		string text = _owner.Draft.Text ?? string.Empty;
		int start = Math.Min(comment.Start, text.Length);
		int length = Math.Min(comment.Length, text.Length - start);
		string anchored = text.Substring(start, length).ReplaceLineEndings(" ").Trim();
		return anchored.Length <= AnchorPreviewLength ? anchored : anchored[..AnchorPreviewLength].TrimEnd() + "…";
	}

	private const int AnchorPreviewLength = 60;

	private Action<Command> RequireDocumentUndoRegistrar(Action<Command>? registrar = null)
	{
		// The caller's registrar comes first, then the attached document's; with neither, comments
		// cannot change.
		return registrar
			?? CommentUndoRegistrar
			?? throw new InvalidOperationException("Draft comments require an attached prose document so undo stays on the document timeline.");
	}

	private void ExecuteCommentCommand(Command command, Action<Command>? registerUndo)
	{
		ArgumentNullException.ThrowIfNull(command);
		// Checked before executing, so a missing registrar throws without changing the draft.
		ArgumentNullException.ThrowIfNull(registerUndo);

		ExecuteTransient(command);
		// An unexecuted command is neither registered for undo nor followed by a row refresh.
		if (!command.Executed)
			return;

		registerUndo(command);
		OnCommentsMutated();
	}

	public event Action<DraftSnapshotId>? ViewSnapshotRequested;
	public event Action<DraftSnapshotId>? RestoreSnapshotRequested;

	public DraftSnapshot? FindSnapshot(DraftSnapshotId snapshotId) =>
		_owner.Draft.Snapshots.Items.FirstOrDefault(snapshot => snapshot.Id == snapshotId);

	public void TakeSnapshot(string? name = null)
	{
		// A blank name falls back to a numbered default: with two snapshots it reads "Snapshot 3".
		string snapshotName = string.IsNullOrWhiteSpace(name)
			? $"Snapshot {_owner.Draft.Snapshots.Items.Count + 1}"
			: name;
		_execute(_owner.CreateSnapshotCommand(snapshotName));
		ReconcileSnapshotRows();
	}

	public void RenameSnapshot(DraftSnapshotId snapshotId, string newName)
	{
		DraftSnapshot? snapshot = FindSnapshot(snapshotId);
		if (snapshot is null)
			return;

		// An ordinally identical name issues no command.
		if (string.Equals(snapshot.Name, newName, StringComparison.Ordinal))
			return;

		_execute(_owner.CreateRenameSnapshotCommand(snapshotId, newName));
		ReconcileSnapshotRows();
	}

	public void DeleteSnapshot(DraftSnapshotId snapshotId)
	{
		// The name is read before deletion, because afterwards the snapshot can no longer be found
		// for the toast text.
		string? snapshotName = FindSnapshot(snapshotId)?.Name;
		string toastDescription = string.IsNullOrWhiteSpace(snapshotName)
			? "Deleted the snapshot"
			: "Deleted '" + snapshotName + "'";
		long? sequenceBefore = _commandManager().NextUndoSequence;

		_execute(_owner.CreateDeleteSnapshotCommand(snapshotId));
		ReconcileSnapshotRows();

		// An unchanged NextUndoSequence means nothing reached the history, for example with an
		// unknown id, so no undo toast appears.
		if (_commandManager().NextUndoSequence == sequenceBefore)
			return;

		DeleteUndoToast.Show(
			StatusNotifications,
			_commandManager(),
			toastDescription,
			() =>
			{
				ReconcileSnapshotRows();
				_onHistoryChangedExternally();
			});
	}

	public void RestoreSnapshot(DraftSnapshotId snapshotId)
	{
		if (FindSnapshot(snapshotId) is null)
		{
			StatusNotifications?.Warn("That snapshot is no longer available.");
			return;
		}

		Command command = _owner.CreateRestoreSnapshotCommand(snapshotId);
		// An attached document's executor takes precedence, so the restore lands on the document
		// timeline; otherwise it uses the main history and a full refresh.
		Action<Command>? restoreExecutor = SnapshotRestoreExecutor;
		if (restoreExecutor is not null)
		{
			restoreExecutor(command);
		}
		else
		{
			_execute(command);
			RefreshFromDomain();
		}

		// An unexecuted command means the draft already equals the snapshot.
		if (!command.Executed)
			StatusNotifications?.Notify("The draft already matches that snapshot.");
	}

	public bool ExecuteDocumentSnapshotCommand(Command command)
	{
		// Returns false when the command did not execute, which skips the refresh.
		ExecuteTransient(command);
		if (!command.Executed)
			return false;

		RefreshFromDomain();
		return true;
	}

	public void UndoDocumentSnapshotCommand(Command command)
	{
		// Goes through the base annotation undo; comment rows refresh only when that reports
		// success.
		if (!UndoDocumentAnnotationCommand(command))
			return;

		OnCommentsMutated();
	}

	public void RedoDocumentSnapshotCommand(Command command)
	{
		if (!RedoDocumentAnnotationCommand(command))
			return;

		OnCommentsMutated();
	}

	private void RaiseViewSnapshot(DraftSnapshotId snapshotId) => ViewSnapshotRequested?.Invoke(snapshotId);
	private void RaiseRestoreSnapshot(DraftSnapshotId snapshotId) => RestoreSnapshotRequested?.Invoke(snapshotId);

	private void ReconcileSnapshotRows()
	{
		// The domain list is reversed, so the last stored snapshot shows first.
		var descending = _owner.Draft.Snapshots.Items.Reverse().ToList();
		CollectionSync.ReconcileById(
			SnapshotRows,
			descending,
			snapshot => snapshot.Id,
			row => row.SnapshotId,
			snapshot => new DraftSnapshotRowVm(
				snapshot.Id,
				snapshot.Name,
				snapshot.CreatedUtc,
				RenameSnapshot,
				RaiseViewSnapshot,
				RaiseRestoreSnapshot,
				DeleteSnapshot),
			(snapshot, row) =>
			{
				row.SyncFromDomain(snapshot.Name, snapshot.CreatedUtc);
				return row;
			});
		OnPropertyChanged(nameof(HasSnapshots));
	}

	private void SetBeatChecked(BeatId beatId, bool isChecked)
	{
		IDraftSceneFacts? facts = _owner.SceneFacts;
		if (facts is null) return;
		// Unlike dismissal, checking does not move a row between lists, so no rebuild follows.
		_execute(facts.CreateSetBeatCheckCommand(beatId, isChecked));
	}

	private void SetBeatDismissed(BeatId beatId, bool isDismissed)
	{
		IDraftSceneFacts? facts = _owner.SceneFacts;
		if (facts is null) return;
		_execute(facts.CreateSetBeatDismissCommand(beatId, isDismissed));
		// Rebuilt so the row moves between ScaffoldRows and DismissedRows.
		RebuildScaffold();
	}

	public override void RefreshFromDomain()
	{
		base.RefreshFromDomain();
		RebuildScaffold();
		ReconcileCommentRows();
		ReconcileSnapshotRows();
		RefreshAnnotationInbox();
		CommentsChanged?.Invoke();
	}

	private void RebuildScaffold()
	{
		// Owners without scene facts show no beats, so both lists are emptied.
		if (_owner.SceneFacts is not { } facts)
		{
			CollectionSync.SyncInPlace(ScaffoldRows, []);
			CollectionSync.SyncInPlace(DismissedRows, []);
			return;
		}

		// Rows are reused by BeatId across both lists, so toggling dismissal moves the same
		// instance; each BeatId must appear at most once across them, or ToDictionary throws.
		var existingById = ScaffoldRows.Concat(DismissedRows).ToDictionary(row => row.BeatId);
		var active = new List<DraftScaffoldRowVm>();
		var dismissed = new List<DraftScaffoldRowVm>();
		// Row order follows facts.Beats, and dismissed beats go to DismissedRows.
		foreach (BeatData beat in facts.Beats)
		{
			bool check = facts.CheckedBeatIds.Contains(beat.Id);
			bool dismiss = facts.DismissedBeatIds.Contains(beat.Id);

			if (!existingById.TryGetValue(beat.Id, out DraftScaffoldRowVm? row))
				row = new DraftScaffoldRowVm(beat.Id, beat.Title, beat.Description, check, dismiss, SetBeatChecked, SetBeatDismissed);
			else
				row.SyncFromDomain(beat.Title, beat.Description, check, dismiss);

			(dismiss ? dismissed : active).Add(row);
		}

		CollectionSync.SyncInPlace(ScaffoldRows, active);
		CollectionSync.SyncInPlace(DismissedRows, dismissed);
	}

	private void RemoveDocumentUndoRegistration(DocumentUndoRegistration registration)
	{
		_documentUndoRegistrations.Remove(registration);
	}

	private sealed class DocumentUndoRegistration(
		DraftPaneViewModel owner,
		Action<Command> registrar,
		Action<Command> snapshotRestoreExecutor) : IDisposable
	{
		/// <summary>
		/// Nulled on the first Dispose, so later calls do nothing and the registration is removed
		/// only once.
		/// </summary>
		private DraftPaneViewModel? _owner = owner;

		public Action<Command> Registrar { get; } = registrar;
		public Action<Command> SnapshotRestoreExecutor { get; } = snapshotRestoreExecutor;

		public void Dispose()
		{
			DraftPaneViewModel? owner = _owner;
			if (owner is null)
				return;

			_owner = null;
			owner.RemoveDocumentUndoRegistration(this);
		}
	}

}
