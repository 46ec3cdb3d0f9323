using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Settings;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Docking;
using Elvoro.AvaloniaUI.Composition;
using Elvoro.AvaloniaUI.Library.ViewModels;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Tag;
using Elvoro.AvaloniaUI.Shared.Controls;
using Elvoro.AvaloniaUI.Writer;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels.TagPeek;

/// <summary>
/// The tag/note reference peek in the editor: the session owns the open reference preview's
/// page state -- the scroll position and the tag-to-tag back/forward history -- and shows tag
/// editors taken from the embedded Library, reused across opens.
/// </summary>
public sealed partial class TagPeekSession : ObservableObject, IDisposable, IStoryLinkNavigator
{
    private readonly LibraryViewModel _library;
    private readonly IDisposable _mutationSubscription;
    private ReferencePeekNavigator? _navigator;
    private readonly ReadSurfaceScrollState _scrollState = new();

    // The current target drives the slot's docking: setting it docks the peek panel,
    // clearing it undocks the panel.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTagPeekOpen))]
    private TagEditorViewModel? _openTagPeek;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNotePeekOpen))]
    private BackgroundNoteReferencePresentation? _openNotePeek;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTagPeekOpen), nameof(IsReferencePeekOpen),
        nameof(IsNotePeekOpen), nameof(ReferenceTitle))]
    private ReferencePeekTarget? _currentTarget;

    /// <summary>The preview's scroll surface -- the editor reads/writes this across open/close.</summary>
    public ReadSurfaceScrollState ScrollState => _scrollState;

    public TagPeekSession(LibraryViewModel library, DockedEditorSlot slot, IMutationEvents mutationEvents, IWindowFactory windowFactory)
    {
        _library = library ?? throw new ArgumentNullException(nameof(library));
        Slot = slot ?? throw new ArgumentNullException(nameof(slot));
        ArgumentNullException.ThrowIfNull(mutationEvents);
        WindowFactory = windowFactory ?? throw new ArgumentNullException(nameof(windowFactory));

        GoBackCommand = new RelayCommand(() => _navigator?.GoBack(), () => _navigator?.CanGoBack ?? false);
        GoForwardCommand = new RelayCommand(() => _navigator?.GoForward(), () => _navigator?.CanGoForward ?? false);

        // Tag and note mutations either refresh the open peek or, when its target is gone,
        // dismiss it.
        _mutationSubscription = mutationEvents.Subscribe(
            new MutationInterest(
                EntityKinds.Tag | EntityKinds.Trait | EntityKinds.Library
                | EntityKinds.BackgroundNote,
                ChangeAspects.Everything),
            changes => OnAfterMutation(refresh: !changes.Clauses.Any(clause =>
                (clause.Entities & (EntityKinds.Tag | EntityKinds.Trait | EntityKinds.BackgroundNote)) != 0
                    && clause.Aspects == ChangeAspects.DraftText)));
    }

    /// <summary>
    ///   The back/forward commands -- the navigator supplies canExecute.
    /// </summary>
    public IRelayCommand GoBackCommand { get; }

    public IRelayCommand GoForwardCommand { get; }

    /// <summary>The editor slot whose panel dock state this session's peek targets drive.</summary>
    public DockedEditorSlot Slot { get; }

    /// <summary>Creates windows on the peek's behalf.</summary>
    public IWindowFactory WindowFactory { get; }

    /// <summary>
    ///   The settings service shared with the Library.
    /// </summary>
    public ISettingsService Settings => _library.Settings;

    /// <summary>
    /// These flags follow CurrentTarget rather than OpenTagPeek or OpenNotePeek, so they flip at
    /// the same moment the slot docks.
    /// </summary>
    public bool IsTagPeekOpen => CurrentTarget is { Kind: ReferencePeekTargetKind.Tag };

    public bool IsNotePeekOpen => CurrentTarget is { Kind: ReferencePeekTargetKind.Note };

    /// <summary>True while the peek shows any reference, tag or note.</summary>
    public bool IsReferencePeekOpen => CurrentTarget is not null;

    /// <summary>The peek's displayed name -- whichever reference the target selects.</summary>
    public string ReferenceTitle => OpenTagPeek?.Name ?? OpenNotePeek?.Title ?? string.Empty;

    /// <summary>
    ///   The identity of the tag currently shown, or <see cref="TagId.None"/> if no tag is shown.
    /// </summary>
    public TagId CurrentTagId => CurrentTarget is { Kind: ReferencePeekTargetKind.Tag } target
        ? new TagId(target.Id)
        : TagId.None;

    public BackgroundNoteId CurrentNoteId => CurrentTarget is { Kind: ReferencePeekTargetKind.Note } target
        ? new BackgroundNoteId(target.Id)
        : BackgroundNoteId.None;

    /// <summary>Opens the peek on a tag, or reveals the tag if it is in the recycle bin.</summary>
    public void OpenTagPeekForTag(TagId tagId)
    {
        // A tag that is neither live nor in the recycle bin is ignored. RevealRecycledTag then
        // returns false and the result is discarded.
        if (!_library.Manager.Registry.Tags.Exists(tagId.Value))
        {
            RevealRecycledTag(tagId);
            return;
        }
        // The navigator is created lazily on first use. Until then the back and forward commands
        // report that they cannot execute.
        _navigator ??= new ReferencePeekNavigator(Render);
        _navigator.GoTo(ReferencePeekTarget.ForTag(tagId));
    }

    public void OpenNotePeekForNote(BackgroundNoteId noteId)
    {
        // A missing note is ignored silently. There is no recycle-bin fallback for notes.
        if (_library.Manager.FindBackgroundNote(noteId) is null)
            return;

        _navigator ??= new ReferencePeekNavigator(Render);
        _navigator.GoTo(ReferencePeekTarget.ForNote(noteId));
    }

    /// <summary>Closes the open reference.</summary>
    public void DismissTagPeek()
    {
        // CurrentTarget is cleared first so the slot undocks. The navigator and its history are
        // kept, so a later open continues the same trail.
        CurrentTarget = null;
        OpenTagPeek = null;
        OpenNotePeek = null;
    }

    // ----- cross-window navigation: requests the hosting window answers -----

    /// <summary>An embedded scene link was activated.</summary>
    public event Action<SceneId>? OpenSceneRequested;

    /// <summary>This peek's open tag should be shown full-featured in the Library window.</summary>
    public event Action<TagId>? OpenInLibraryRequested;

    /// <summary>This peek's open note should be shown full-featured in the Library window.</summary>
    public event Action<BackgroundNoteId>? OpenNoteInLibraryRequested;

    /// <summary>Forwards an embedded scene link to the hosting window.</summary>
    public void RequestOpenScene(SceneId sceneId) => OpenSceneRequested?.Invoke(sceneId);

    /// <summary>
    ///   Asks the hosting window to show the currently open reference in the Library --
    ///   as a tag or as a note, whichever the target is.
    /// </summary>
    public void RequestOpenInLibrary()
    {
        // Without an open target there is nothing to show in the Library.
        if (CurrentTarget is not { } target)
            return;

        if (target.Kind == ReferencePeekTargetKind.Tag)
            RequestOpenInLibrary(new TagId(target.Id));
        else
            RequestOpenNoteInLibrary(new BackgroundNoteId(target.Id));
    }

    /// <summary>
    ///   Asks the hosting editor window to reveal a tag in its Library window. The tag may be
    ///   live or in the recycle bin; for an unknown tag this is a silent no-op.
    /// </summary>
    public void RequestOpenInLibrary(TagId tagId)
    {
        // A recycled tag still counts, so the Library can show tags that the peek itself refuses
        // to open.
        if (!_library.Manager.Registry.Tags.Exists(tagId.Value)
            && !_library.RecycleBin.Items.Items.OfType<BaseTag>().Any(tag => tag.Id == tagId))
            return;

        OpenInLibraryRequested?.Invoke(tagId);
    }

    /// <summary>
    ///   Asks the hosting editor window to reveal a note in its Library window.
    /// </summary>
    public void RequestOpenNoteInLibrary(BackgroundNoteId noteId)
    {
        if (_library.Definitions.FindBackgroundNote(noteId) is null)
            return;

        OpenNoteInLibraryRequested?.Invoke(noteId);
    }

    /// <summary>
    ///   The tag-to-tag trail and its position, for the hosting editor to save and restore.
    /// </summary>
    internal (IReadOnlyList<TagId> Trail, int Index)? ExportHistory() => _navigator?.ExportTagHistory();

    internal void AdoptHistory((IReadOnlyList<TagId> Trail, int Index) history)
    {
        // When a navigator exists but exports no tag history, the trail is not imported; only the
        // tag at Index is opened, through the normal existence checks. An Index outside the trail
        // opens nothing.
        if (_navigator is not null && _navigator.ExportTagHistory() is null)
        {
            if (history.Index >= 0 && history.Index < history.Trail.Count)
                OpenTagPeekForTag(history.Trail[history.Index]);
            return;
        }
        // Otherwise the trail replaces the navigator's tag history, and a navigator is created
        // first if none exists yet.
        _navigator ??= new ReferencePeekNavigator(Render);
        _navigator.ImportTagHistory(history);
    }

    /// <summary>
    ///   Navigates the peek in place to a tag (the navigator records the previous page).
    /// </summary>
    public void GoToTag(TagId tagId)
    {
        if (!_library.Manager.Registry.Tags.Exists(tagId.Value))
        {
            RevealRecycledTag(tagId);
            return;
        }
        _navigator ??= new ReferencePeekNavigator(Render);
        _navigator.GoTo(ReferencePeekTarget.ForTag(tagId));
    }

    /// <summary>
    /// This has the same behaviour as OpenNotePeekForNote; the navigator records the page being
    /// left.
    /// </summary>
    public void GoToNote(BackgroundNoteId noteId)
    {
        OpenNotePeekForNote(noteId);
    }

    /// <summary>
    ///   Reveals a tag that is in the recycle bin in the Library and asks the hosting window to
    ///   open it there; returns false if the tag isn't in the recycle bin.
    /// </summary>
    private bool RevealRecycledTag(TagId tagId)
    {
        if (!_library.RecycleBin.Items.Items.OfType<BaseTag>().Any(tag => tag.Id == tagId))
            return false;

        // Switch to the Library window to reveal the tag in place.
        _library.NavigateToTag(tagId.Value);

        // This raises the same event as RequestOpenInLibrary, but it skips that method's existence
        // check because recycle-bin membership was just confirmed.
        OpenInLibraryRequested?.Invoke(tagId);
        return true;
    }

    // ----- the displayed entity -----

    private void Render(ReferencePeekTarget target)
    {
        if (target.Kind == ReferencePeekTargetKind.Note)
        {
            var presentation = ((IBackgroundNoteReferenceCatalog)_library).Open(target.Id);
            // A note the catalog cannot open leaves every property on the previous page, so the
            // panel keeps showing what it showed before.
            if (presentation is null)
                return;

            // Same ordering as the tag branch below: clear the tag editor before the target
            // changes.
            OpenTagPeek = null;
            OpenNotePeek = presentation;
            CurrentTarget = target;
            PublishNavigationState();
            return;
        }

        var tagId = new TagId(target.Id);
        var registry = _library.Manager.Registry;
        // A tag deleted between GoTo and Render is skipped the same way; nothing is cleared.
        if (!registry.Tags.Exists(tagId.Value))
            return;

        var tag = registry.Tags.Get(tagId.Value);
        var viewer = _library.GetOrCreateTagEditor(tag, out var created);
        // Only a freshly created editor is switched to the article view. A reused editor keeps
        // whatever view it was left in.
        if (created)
        {
            // A newly created editor opens on its article view.
            viewer.ShowArticleView = true;
        }

        // Clear the other peek before setting CurrentTarget. Setting CurrentTarget docks the slot,
        // and only one of OpenTagPeek and OpenNotePeek should be non-null by then. ReferenceTitle
        // prefers the tag name, so a stale tag would also mask the note title.
        OpenNotePeek = null;
        // The editor comes from the Library and is reused across opens, so a repeat visit to the
        // same tag may return the instance already shown. Reassigning it is skipped.
        if (!ReferenceEquals(OpenTagPeek, viewer))
            OpenTagPeek = viewer;
        CurrentTarget = target;
        PublishNavigationState();
    }

    /// <summary>
    /// Called after every render, because moving through the history changes CanGoBack and
    /// CanGoForward without the commands noticing.
    /// </summary>
    private void PublishNavigationState()
    {
        GoBackCommand.NotifyCanExecuteChanged();
        GoForwardCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(ReferenceTitle));
    }

    /// <summary>
    ///   Refreshes the open reference after a mutation when asked to, or dismisses the peek
    ///   when its target no longer exists.
    /// </summary>
    private void OnAfterMutation(bool refresh)
    {
        // Mutations that arrive while the peek is closed are ignored.
        if (CurrentTarget is not { } target)
            return;

        // Existence is always rechecked, even when refresh is false. Deleting the open note or tag
        // therefore closes the peek regardless of which aspect changed.
        if (target.Kind == ReferencePeekTargetKind.Note)
        {
            if (_library.Definitions.FindBackgroundNote(new BackgroundNoteId(target.Id)) is null)
            {
                DismissTagPeek();
                return;
            }
            // refresh is false when the change only edited tag or note text. In that case the
            // open view is left as it is.
            if (refresh)
            {
                OpenNotePeek?.Refresh();
                // A refresh can rename the note, so the bound title is raised explicitly; the
                // note's Title is not observed here.
                OnPropertyChanged(nameof(ReferenceTitle));
            }
            return;
        }

        var tagId = new TagId(target.Id);
        if (_library.Definitions.FindTag(tagId) is null)
        {
            DismissTagPeek();
            return;
        }
        // A refresh can rename the tag, so the bound title is raised explicitly after the editor
        // refreshes its own state.
        if (refresh && OpenTagPeek is { } editor)
        {
            editor.RefreshFromDomain();
            OnPropertyChanged(nameof(ReferenceTitle));
        }
    }

    /// <summary>
    /// Only the mutation subscription is released. Handlers on the request events stay attached.
    /// </summary>
    public void Dispose() => _mutationSubscription.Dispose();

    /// <summary>
    /// Any non-null target docks, including a move from one target to another. Undock runs only on
    /// a real close, so clearing an already-empty target does nothing to the slot.
    /// </summary>
    partial void OnCurrentTargetChanged(ReferencePeekTarget? oldValue, ReferencePeekTarget? newValue)
    {
        if (newValue.HasValue)
        {
            Slot.Dock(DockedEditorPanel.TagPeek);
            return;
        }
        if (oldValue.HasValue)
            Slot.Undock(DockedEditorPanel.TagPeek);
    }
}
