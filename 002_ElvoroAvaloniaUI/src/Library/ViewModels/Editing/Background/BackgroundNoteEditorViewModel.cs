/*
 * Editor view model for one background note, combining an editable title, a draft text pane and an
 * image gallery. The draft pane and the gallery both receive ExecuteNoteCommand, so their changes
 * run on ActiveHistory and are followed by NotifyHistoryChanged. The OnHistoryChanged override
 * raises Committed for listeners. The title is edited locally and written to the note only when
 * CommitTitle runs. Between OnFirstViewAttached and OnLastViewDetached, writer-service events keep
 * IsOpenElsewhere in step with other panes showing the same draft entity.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Platform.Storage;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.Background;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Settings;
using Elvoro.AppDomain.Workspace.Items.Scenes.Draft;
using Elvoro.AvaloniaUI.Composition;
using Elvoro.AvaloniaUI.Effects;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Scene;
using Elvoro.AvaloniaUI.Library.ViewModels.Rows;
using Elvoro.AvaloniaUI.Library.ViewModels.ViewState;
using Elvoro.AvaloniaUI.Library.Views.SceneEditor.Draft;
using Elvoro.AvaloniaUI.Shared.Media;
using Elvoro.AvaloniaUI.Shared.Reordering;
using Elvoro.AvaloniaUI.Text.Editor;
using Elvoro.AvaloniaUI.Text.Spelling;
using Elvoro.AvaloniaUI.Themes;
using Elvoro.Commands.AppDomain.Library.Background;
using Elvoro.AppDomain.Project;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Editing.Background
{
    public partial class BackgroundNoteEditorViewModel : EditorHistoryViewModelBase, ICommittable, IEditorViewStateOwner, IImageGalleryEditor, IImageFileDropTarget, IReorderTarget
    {
        // ================================== Constructors ==================================
        public BackgroundNoteEditorViewModel(BackgroundNote note, Elvoro.AppDomain.Library.Tags.TagManager.TagRegistry registry, ISettingsService settings, IThemeService themeService, IMutationEvents mutationEvents, IWriterService writerService, IWindowFactory windowFactory, ISpellChecker spellChecker, AmbientRenderer ambientRenderer, EditorViewState? viewState = null, CommandManager? history = null, DraftDocumentStore? draftDocumentStore = null, Func<string, TagType, TagId?>? createTag = null, IStatusNotificationService? statusNotifications = null, LibraryManager? libraryManager = null, RecycleBin? libraryRecycleBin = null, Func<AssetKind, string?, string, System.Threading.Tasks.Task<ImageAsset?>>? imageAssetPicker = null, Func<IReadOnlyList<IStorageFile>, System.Threading.Tasks.Task<IReadOnlyList<ImageAsset>>>? imageFilesImporter = null, Func<bool>? isLive = null) : base(mutationEvents, history)
        {
            this.note = note;
            this.libraryManager = libraryManager;
            this.libraryRecycleBin = libraryRecycleBin;
            this.imageAssetPicker = imageAssetPicker;
            this.imageFilesImporter = imageFilesImporter;
            this.isLive = isLive;
            this.statusNotifications = statusNotifications;
            this.title = note.Title;
            // The gallery reads note.Images.Items through a delegate, so it sees the current list
            // on each call. Its add, remove and reorder commands capture a note accessor. A null
            // isLive callback is treated as live.
            this.gallery = new ImageGalleryEditing(
                () => note.Images.Items,
                this.imageAssetPicker,
                this.imageFilesImporter,
                image => new AddBackgroundNoteImageCommand(() => this.note, image.Id, this.ResolveImageAsset),
                imageId => new RemoveBackgroundNoteImageCommand(() => this.note, imageId),
                (imageId, dropIndex) => new ReorderBackgroundNoteImageCommand(() => this.note, imageId, dropIndex),
                this.ExecuteNoteCommand,
                this.NotifyImagesChanged,
                () => this.isLive?.Invoke() ?? true,
                this.statusNotifications);
            // The draft pane gets separate delegates for recorded and transient commands. It reads
            // ActiveHistory through a lambda, so it uses whichever history is active at call time.
            this.Draft = new DraftPaneViewModel(
                new BackgroundNoteDraftPaneOwner(note),
                TextEditorCapabilities.BackgroundNote,
                registry,
                this.ExecuteNoteCommand,
                this.ExecuteTransientCommand,
                () => this.ActiveHistory,
                settings,
                themeService,
                mutationEvents,
                writerService,
                windowFactory,
                spellChecker,
                ambientRenderer,
                viewState,
                draftDocumentStore,
                createTag,
                statusNotifications,
                this.NotifyHistoryChanged,
                libraryManager,
                libraryRecycleBin);
            // The pane gets its back-reference to this editor only after its constructor has run.
            this.Draft.OwningEditor = this;
        }

        // ================================== Events ==================================
        public event Action? Committed;

        // ================================== Properties ==================================
        public override Guid Id => this.note.Id.Value;

        /// <summary>
        /// Holds the in-progress title. DisplayTitle and TitleDraft both read it, so a change here
        /// also raises their change notifications.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(DisplayTitle))]
        [NotifyPropertyChangedFor(nameof(TitleDraft))]
        private string title;

        [ObservableProperty]
        private bool isOpenElsewhere;

        public DraftPaneViewModel Draft { get; }
        public IReadOnlyList<GalleryImageRowVm> Images => this.gallery.Images;
        public bool HasImages => this.gallery.HasImages;
        public int ImageCount => this.gallery.ImageCount;

        // ================================== Methods ==================================
        public void CommitAllEdits() => this.CommitTitle();

        public override string? DisplayTitle => this.Title;

        public override bool CanRenameSubject => true;

        public override string? TitleDraft
        {
            get => this.Title;
            // Writing the draft updates Title only; the note keeps its old title until CommitTitle
            // runs.
            set => this.Title = value;
        }

        public override IRelayCommand ApplyTitleCommand => this.CommitTitleCommand;

        public void CaptureViewState(EditorViewState state) { }

        public void ApplyViewState(EditorViewState state) { }

        [RelayCommand]
        private void CommitTitle()
        {
            // Passes the edited title, the note's stored title and a factory for the title
            // command. The factory reads this.Title when it is invoked, not when the lambda is
            // created.
            this.Commit(this.Title, this.note.Title, () => new EditBackgroundNoteTitleCommand(this.note, this.Title));
        }

        public override void RefreshFromDomain()
        {
            // Overwrites any uncommitted title edit with the note's title. The image properties
            // are derived from the gallery, so they only need change notifications.
            this.Title = this.note.Title;
            this.Draft.RefreshFromDomain();
            this.OnPropertyChanged(nameof(this.Images));
            this.OnPropertyChanged(nameof(this.HasImages));
            this.OnPropertyChanged(nameof(this.ImageCount));
        }
        
        public IAsyncRelayCommand AddImageCommand => this.gallery.AddImageCommand;

        private ImageAsset? ResolveImageAsset(AssetId assetId)
        {
            if (this.libraryManager is null)
                return null;

            // A fresh resolver is built on every call, and the recycle bin passed to it may itself
            // be null. AddBackgroundNoteImageCommand uses this to turn an asset id into an image.
            return new LibraryDefinitionResolver(this.libraryManager, this.libraryRecycleBin, null).FindImageAsset(assetId);
        }

        public System.Threading.Tasks.Task AddDroppedImagesAsync(IReadOnlyList<IStorageFile> files) => this.gallery.AddDroppedImagesAsync(files);

        public void RemoveImages(IReadOnlyList<AssetId> imageIds) => this.gallery.RemoveImages(imageIds);

        public bool CanReorder(IReadOnlyList<Guid> draggedIds, Guid targetId, Elvoro.AvaloniaUI.Shared.Reordering.ReorderPlacement placement) =>
            this.gallery.CanReorder(draggedIds, targetId, placement);

        public bool Reorder(IReadOnlyList<Guid> draggedIds, Guid targetId, Elvoro.AvaloniaUI.Shared.Reordering.ReorderPlacement placement) =>
            this.gallery.Reorder(draggedIds, targetId, placement);

        private void NotifyImagesChanged()
        {
            // Images, HasImages and ImageCount hold no state of their own, so after a gallery
            // change the view learns of it only from these notifications.
            this.OnPropertyChanged(nameof(this.Images));
            this.OnPropertyChanged(nameof(this.HasImages));
            this.OnPropertyChanged(nameof(this.ImageCount));
        }

        // ================================== First attached/last detached ==================================
        protected override void OnFirstViewAttached()
        {
            // Subscribes before seeding IsOpenElsewhere from the writer service, since the events
            // only report later changes.
            this.Draft.WriterService.PaneActivated += this.OnPaneActivatedElsewhere;
            this.Draft.WriterService.PaneClosed += this.OnPaneClosedElsewhere;
            this.IsOpenElsewhere = this.Draft.WriterService.IsOpenElsewhere(this.Draft.EntityId);
        }

        protected override void OnLastViewDetached()
        {
            // Removes both handlers so the writer service's events stop referencing this view
            // model.
            this.Draft.WriterService.PaneActivated -= this.OnPaneActivatedElsewhere;
            this.Draft.WriterService.PaneClosed -= this.OnPaneClosedElsewhere;
        }

        private void OnPaneActivatedElsewhere(Guid entityId)
        {
            // Events for other entities are ignored; only the draft's own EntityId changes the
            // flag.
            if (entityId == this.Draft.EntityId)
                this.IsOpenElsewhere = true;
        }

        private void OnPaneClosedElsewhere(Guid entityId)
        {
            if (entityId == this.Draft.EntityId)
                this.IsOpenElsewhere = false;
        }

        [RelayCommand]
        private void CloseWriterWindow() => this.Draft.WriterService.TryCloseExisting(this.Draft.EntityId);

        private void ExecuteNoteCommand(Command command)
        {
            // Every recorded command from the draft pane or the gallery runs through here, so
            // NotifyHistoryChanged follows each one.
            this.ActiveHistory.Execute(command);
            this.NotifyHistoryChanged();
        }

        private void ExecuteTransientCommand(Command command)
        {
            // Unlike ExecuteNoteCommand, this does not call NotifyHistoryChanged.
            this.ActiveHistory.ExecuteTransient(command);
        }

        /// <summary>
        /// Commands issued by the base class take the same route as the editor's own, including the
        /// history notification.
        /// </summary>
        protected override void Execute(Command command) => this.ExecuteNoteCommand(command);

        protected override void OnHistoryChanged() => this.Committed?.Invoke();

        // ================================== Fields ==================================
        private readonly BackgroundNote note;
        /// <summary>
        /// Optional; without it, ResolveImageAsset returns null for every asset id.
        /// </summary>
        private readonly LibraryManager? libraryManager;
        private readonly RecycleBin? libraryRecycleBin;
        private readonly Func<AssetKind, string?, string, System.Threading.Tasks.Task<ImageAsset?>>? imageAssetPicker;
        private readonly Func<IReadOnlyList<IStorageFile>, System.Threading.Tasks.Task<IReadOnlyList<ImageAsset>>>? imageFilesImporter;
        /// <summary>
        /// When null, the gallery treats the editor as live.
        /// </summary>
        private readonly Func<bool>? isLive;
        private readonly IStatusNotificationService? statusNotifications;
        private readonly ImageGalleryEditing gallery;
    }
}
