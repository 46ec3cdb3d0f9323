using CommunityToolkit.Mvvm.ComponentModel;
using Elvoro.Core.CommandCore;
using System.Collections.Frozen;
using Elvoro.Core.DomainLogic.OrchestratorMutation.ContiguousOrchestrators;
using Avalonia.Platform.Storage;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Library.Tags.TagItems;
using Elvoro.AvaloniaUI.Library.ViewModels.Rows;
using Elvoro.AvaloniaUI.Shared.Media;
using Elvoro.AvaloniaUI.Shared.Reordering;
using Elvoro.AvaloniaUI.Text.Editor;
using Elvoro.Commands.AppDomain.Library.Tags.Images;
using Elvoro.Commands.AppDomain.Library.Tags.Rename;
using Elvoro.Commands.AppDomain.Library.Tags.TagFolder;
using CommunityToolkit.Mvvm.Input;
using Elvoro.Core.Ids;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Editing.Trait;

/// <summary>A Trait's in-app editor: the trait name, its text editor (mentions only), its image gallery,
/// and a Remove command — the delegating façade the Trait pane's XAML and code-behind bind to.</summary>
public partial class TraitEditorViewModel : EditorViewModelBase, ICommittable, IReorderNode, IImageGalleryEditor, IImageFileDropTarget, IReorderTarget
{
    private readonly Action<Command> _execute;
    private readonly LibraryViewModel _library;
    private readonly Elvoro.AppDomain.Library.Tags.TagItems.Trait _trait;
    private readonly ImageGalleryEditing _gallery;

    [ObservableProperty]
    private bool _isEditingName;

    [ObservableProperty]
    private string _editingName = string.Empty;

    public TraitEditorViewModel(
        LibraryViewModel library,
        Elvoro.AppDomain.Library.Tags.TagItems.Trait trait,
        TraitFolder parentFolder,
        Action<Command> execute,
        Action<Command> executeTransient)
    {
        _library = library;
        _execute = execute;
        _trait = trait;
        ParentFolder = parentFolder;
        // The gallery is given lambdas rather than values: the images are re-read from _trait on
        // each access, and the library's picker, importer and IsLive are passed so the gallery
        // checks liveness after its awaits.
        _gallery = new ImageGalleryEditing(() => _trait.Images.Items, _library.ImageAssetPicker, _library.ImageFilesImporter,
            image => new AddTraitImageCommand(_library.Definitions.FindTrait, _trait.Id, image.Id, _library.Definitions.FindImageAsset),
            imageId => new RemoveTraitImageCommand(_library.Definitions.FindTrait, _trait.Id, imageId),
            (imageId, dropIndex) => new ReorderTraitImageCommand(_library.Definitions.FindTrait, _trait.Id, imageId, dropIndex),
            execute, NotifyImagesChanged, () => _library.IsLive, _library.StatusNotifications);

        // One shared text pipeline: only the content (mentions only)
        // and the commit path (the transient executor) are the editor's own.
        Editor = new TextEditorViewModel(
            trait,
            _library.Registry,
            executeTransient,
            _library.Settings,
            _library.MutationEvents,
            _library.SpellChecker,
            TextEditorCapabilities.MentionsOnly,
            _library.StatusNotifications,
            null,
            _library.RecycleBin);
    }

    /// <summary>The trait's text editor, with mentions only.</summary>
    public TextEditorViewModel Editor { get; }

    public string Name => _trait.Name;

    /// <summary>This trait's images (the gallery header binds these; see GalleryImageRowVm).</summary>
    public IReadOnlyList<GalleryImageRowVm> Images => _gallery.Images;

    public bool HasImages => _gallery.HasImages;

    /// <summary>The count the gallery header shows (see <see cref="HasImages"/>).</summary>
    public int ImageCount => _gallery.ImageCount;

    /// <summary>The folder this trait sits in; the remove command takes the trait out of it.</summary>
    internal TraitFolder ParentFolder { get; }

    /// <summary>Nothing of a trait's own is pending here, hence a no-op.</summary>
    public void CommitAllEdits()
    {
    }

    public Guid Id => _trait.Id.Value;

    /// <summary>
    /// A trait is a leaf in reorder trees: it can be dragged but never takes a drop into itself,
    /// and the setter ignores writes.
    /// </summary>
    bool IReorderNode.IsContainer => false;

    bool IReorderNode.IsDragSource => true;

    bool IReorderNode.IsDropInto { get => false; set { } }

    /// <summary>The library reloaded under this editor: re-read every piece it shows (editor text, name, images).</summary>
    public void RefreshFromDomain()
    {
        // The text is refreshed before the name and image notifications; each piece re-reads the
        // domain on its own.
        Editor.RefreshFromDomain();
        OnPropertyChanged(nameof(Name));
        NotifyImagesChanged();
    }

    /// <summary>Notifies the gallery properties after an add, remove or reorder.</summary>
    private void NotifyImagesChanged()
    {
        // All three are raised together so the row list, the empty-state flip and the shown count
        // never disagree.
        OnPropertyChanged(nameof(Images));
        OnPropertyChanged(nameof(HasImages));
        OnPropertyChanged(nameof(ImageCount));
    }

    public void BeginRename()
    {
        EditingName = Name;
        IsEditingName = true;
    }

    public void CommitRename()
    {
        if (!IsEditingName)
        {
            return;
        }

        // Edit mode is closed first, so a second commit (for example on focus loss after Enter)
        // returns at the guard above.
        IsEditingName = false;
        // Blank names and unchanged names run no command. The comparison is ordinal, so a change
        // only in case still renames.
        if (!string.IsNullOrWhiteSpace(EditingName) && !string.Equals(EditingName, Name, StringComparison.Ordinal))
        {
            // The rename goes to the key through the library's Execute, not this editor's
            // executor, since it changes the shared key and not just this trait.
            _library.Execute(new RenameTraitKeyCommand(_library.Registry, _trait.Key, EditingName));
        }
    }

    public void CancelRename() => IsEditingName = false;

    protected override void Execute(Command command) => _execute(command);

    [RelayCommand]
    private void Remove() => _execute(new TagRemoveItemCommand(() => ParentFolder, [_trait.Id.Value]));

    // The gallery surface, delegated to the shared gallery editing.
    public IAsyncRelayCommand AddImageCommand => _gallery.AddImageCommand;

    public Task AddDroppedImagesAsync(IReadOnlyList<IStorageFile> files) => _gallery.AddDroppedImagesAsync(files);

    public void RemoveImages(IReadOnlyList<AssetId> imageIds) => _gallery.RemoveImages(imageIds);

    public bool CanReorder(IReadOnlyList<Guid> draggedIds, Guid targetId, ReorderPlacement placement)
        => _gallery.CanReorder(draggedIds, targetId, placement);

    public bool Reorder(IReadOnlyList<Guid> draggedIds, Guid targetId, ReorderPlacement placement)
        => _gallery.Reorder(draggedIds, targetId, placement);
}
