using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AvaloniaUI.Composition;
using Elvoro.AvaloniaUI.Library.ViewModels;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Tag;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AvaloniaUI.Effects;
using Elvoro.AvaloniaUI.Writer.Panels;
using Elvoro.Core.Ids;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels.TagPeek;

public partial class TagPeekWindowHost : ObservableObject, IStoryLinkNavigator, IAmbientRendererSource
{
    private Elvoro.Core.Ids.TagId _tagId;
    private readonly LibraryViewModel _library;
    private readonly TagPeekNavigator _navigator;
    private readonly Action<Elvoro.Core.Ids.TagId>? _openInLibrary;
    private readonly Action<SceneId>? _openScene;

    [ObservableProperty] private TagEditorViewModel? _current;
    [ObservableProperty] private string _windowTitle = string.Empty;

    /// <summary>Every tag of the window's own library, ordered for the tag
    /// switcher. Enumerated once when the window opens.</summary>
    public IReadOnlyList<TagPeekChoice> Choices { get; private set; } = Array.Empty<TagPeekChoice>();

    public TagPeekWindowHost(Elvoro.Core.Ids.TagId tagId, LibraryViewModel library,
        (IReadOnlyList<Elvoro.Core.Ids.TagId> ParentIds, int Cursor)? seedHistory = null, Action<Elvoro.Core.Ids.TagId>? openInLibrary = null,
        Action<SceneId>? openScene = null)
    {
        _library = library;
        _openInLibrary = openInLibrary;
        _openScene = openScene;
        // The navigator calls Render for every move, so Reset or Import below already renders the
        // first tag and sets Current.
        _navigator = new TagPeekNavigator(Render);
        // CanExecute is re-read only when Render calls NotifyCanExecuteChanged after each move.
        GoBackCommand = new RelayCommand(() => _navigator.GoBack(), () => _navigator.CanGoBack);
        GoForwardCommand = new RelayCommand(() => _navigator.GoForward(), () => _navigator.CanGoForward);
        // A seeded history takes the place of tagId, which is then not used at all.
        if (seedHistory is { } history)
            _navigator.Import(history);
        else
            _navigator.Reset(tagId);
        // Choices are built once here and not rebuilt on later navigation or Refresh.
        RebuildChoices();
    }

    /// <summary>The focused tag.</summary>
    public Elvoro.Core.Ids.TagId CurrentTagId => _tagId;

    /// <summary>Open a scene requested by the tag chart — the shell owns the tab.</summary>
    internal void RequestOpenScene(SceneId sceneId) => _openScene?.Invoke(sceneId);

    /// <summary>Whether the window's current focused tag is live in its library.</summary>
    internal bool CurrentTagIsLive => _library.Registry.Tags.Exists(_tagId.Value);

    /// <summary>The window's own library's Writer service.</summary>
    internal IWriterService WriterService => _library.WriterService;

    /// <summary>The window's own library's annotation-reference resolver.</summary>
    internal IEditorPanelReferenceCatalog PanelReferences => _library;

    /// <summary>The window's host library renderer.</summary>
    public AmbientRenderer AmbientRenderer => _library.AmbientRenderer;

    /// <summary>Export this window's navigation history for transfer into a
    /// newly split host.</summary>
    internal (IReadOnlyList<Elvoro.Core.Ids.TagId> ParentIds, int Cursor) ExportHistory() => _navigator.Export();

    public IRelayCommand GoBackCommand { get; }
    public IRelayCommand GoForwardCommand { get; }

    public void GoToTag(Elvoro.Core.Ids.TagId tagId)
    {
        // Ids that are not live never enter the history, so Back and Forward only visit ids that
        // were live when chosen.
        if (!_library.Registry.Tags.Exists(tagId.Value))
        {
            // No live tag under this id — a recycled one is revealed in the
            // library; any other id must not reopen.
            bool recycled = _library.RecycleBin.Items.Items.OfType<Elvoro.AppDomain.Library.Tags.BaseTag>()
                .Any(tag => tag.Id == tagId);
            if (!recycled)
                return;
            // A recycled tag opens in the library rather than in this window, and this window's
            // history stays as it was.
            _library.NavigateToTag(tagId.Value);
            _openInLibrary?.Invoke(tagId);
            return;
        }
        _navigator.GoTo(tagId);
    }

    private void RebuildChoices()
    {
        Choices = TagPeekChoice.BuildOrdered(_library.Definitions.AllTags());
        OnPropertyChanged(nameof(Choices));
    }

    private void Render(Elvoro.Core.Ids.TagId tagId)
    {
        // _tagId is set before the lookup, so a missing definition still moves CurrentTagId while
        // the old editor stays shown.
        _tagId = tagId;
        if (_library.Definitions.FindTag(tagId) is not { } definition)
            return;
        WindowTitle = definition.Name;
        bool created;
        // Editors come from the library and may already be open elsewhere, so the article view is
        // forced only on a newly created one, which keeps an existing editor's mode.
        TagEditorViewModel editor = _library.GetOrCreateTagEditor(definition, out created);
        // Tag-peek windows open the curated read — never the annotation editor.
        if (created)
            editor.ShowArticleView = true;
        // One window switches its focused tag across history; the panel
        // arrangement is window state, not per-tag state, so carry it over.
        if (!ReferenceEquals(Current, editor))
        {
            if (Current is { } previous)
                editor.Panels.AdoptLayoutFrom(previous.Panels);
            Current = editor;
        }
        GoBackCommand.NotifyCanExecuteChanged();
        GoForwardCommand.NotifyCanExecuteChanged();
    }

    public bool Refresh()
    {
        // Returns false when the focused tag is no longer defined, so the caller can react, for
        // example by closing the window.
        if (_library.Definitions.FindTag(_tagId) is not { } definition)
            return false;

        WindowTitle = definition.Name;
        Current?.RefreshFromDomain();
        return true;
    }
}
