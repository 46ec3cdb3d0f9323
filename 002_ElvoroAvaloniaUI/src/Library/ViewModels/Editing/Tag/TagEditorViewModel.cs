/*
 * Edits one tag and shows read-only panels derived from how the story uses it. Text drafts such as
 * name, color, story start value and relationship scores live in observable fields and reach the
 * tag only when an Apply method wraps them in a command and runs it through Execute. Execute
 * refreshes the library on success. RefreshFromDomain reads the tag back, rebuilds the trait tree
 * and relationship rows, marks the derived panels dirty and schedules a refill. That refill
 * projects read facts once, builds a peek view model and copies its lists into this editor's own
 * collections. It runs only while a view is attached, between OnFirstViewAttached and
 * OnLastViewDetached, which also add and remove the pane presence handlers.
 */
using Avalonia.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Library.Tags.Defaults;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.TagItems;
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.AppDomain.Library.Reading;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Traits;
using Elvoro.AvaloniaUI.Library.ViewModels.ViewState;
using Elvoro.AvaloniaUI.Shared.Media;
using Elvoro.AvaloniaUI.Shared.Media.Phosphor;
using Elvoro.AvaloniaUI.Shared.Reordering;
using Elvoro.AvaloniaUI.Mvvm;
using Elvoro.AvaloniaUI.TagReading;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Choices;
using Elvoro.AvaloniaUI.Analytics.ViewModels.TagPeek;
using Elvoro.VisualCore.Color;
using Elvoro.AppDomain.Analysis;
using Elvoro.VisualCore.Analytics.Review;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Trait;
using Elvoro.Commands.AppDomain.Library.Tags.Glyph;
using Elvoro.Commands.AppDomain.Library.Tags.Images;
using Elvoro.Commands.AppDomain.Library.Tags.Important;
using Elvoro.Commands.AppDomain.Library.Tags.LibraryManagerLevel;
using Elvoro.Commands.AppDomain.Library.Tags.Recolor;
using Elvoro.Commands.AppDomain.Library.Tags.Relationships;
using Elvoro.Commands.AppDomain.Library.Tags.Rename;
using Elvoro.Commands.AppDomain.Library.Tags.TagFolder;
using Elvoro.Commands.AppDomain.Recycle;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Trees;
using Elvoro.Core.Support.BaseClasses;
using Elvoro.Core.Support.Enums;
using Elvoro.AppDomain.Workspace.Support.Properties;
using Elvoro.Rendering.Media.Phosphor;
using PhosphorGlyphs = Elvoro.AvaloniaUI.Shared.Media.Phosphor.PhosphorGlyphs;
using Elvoro.VisualCore.Text;
using System.Collections.ObjectModel;
using System.Globalization;
using System.ComponentModel;
using Elvoro.AvaloniaUI.Dialogs;
using Elvoro.VisualCore.Library;
using CharacterTag = Elvoro.AppDomain.Library.Tags.Defaults.DefaultTags.CharacterTag;
using LocationTag = Elvoro.AppDomain.Library.Tags.Defaults.DefaultTags.LocationTag;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Editing.Tag;

/// <summary>
/// The tag editing surface. It owns the tag identity, profile and icon media,
/// display color, trait tree, relationship starts, and the derived story usage.
/// </summary>
public partial class TagEditorViewModel : EditorHistoryViewModelBase, ICommittable, ITraitTreeHost, IReorderTarget, IEditorViewStateOwner, IImageFileDropTarget
{
    /// <summary>
    /// Source of every lookup, command dependency, error report and pane service this editor uses.
    /// </summary>
    private readonly LibraryViewModel _library;
    /// <summary>
    /// The live domain tag. Computed getters read it directly, so they show its state after each
    /// command once a change notification is raised.
    /// </summary>
    private readonly BaseTag _tag;
    /// <summary>
    /// Null until the first derived fill has run. RefreshPreview does nothing while it is null.
    /// </summary>
    private TagReadFacts? _readFacts;

    public LibraryViewModel Library => _library;

    /// <summary>
    /// Draft body color. Changing it only rebuilds the preview; the tag changes when ApplyColor
    /// commits it.
    /// </summary>
    [ObservableProperty] private string _colorHex;
    /// <summary>Read-only derived POV summary for the character editor.</summary>
    [ObservableProperty] private string _povRoleText = string.Empty;
    /// <summary>Read-only scene count where this tag is POV.</summary>
    [ObservableProperty] private int _povSceneCount;
    /// <summary>Read-only flag exposed separately from the summary text.</summary>
    [ObservableProperty] private bool _isPovCharacter;
    // Whether this tag's document is open in another pane right now.
    [ObservableProperty] private bool _isOpenElsewhere;

    /// <summary>
    /// Draft name. The title bar reads DisplayTitle and TitleDraft, both of which return this
    /// value, so both are notified on each change.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(DisplayTitle))][NotifyPropertyChangedFor(nameof(TitleDraft))] private string _name;
    /// <summary>
    /// Unlike the other drafts, a change here is applied at once through OnIsImportantChanged.
    /// </summary>
    [ObservableProperty] private bool _isImportant;
    /// <summary>Weight choices for the authored glyphs.</summary>
    public IReadOnlyList<string> WeightOptions { get; } = ["Thin", "Light", "Regular", "Bold", "Fill"];

    /// <summary>
    /// Backing field for Preview; set only by FillDerivedPanels and RefreshPreview.
    /// </summary>
    private TagPeekViewModel? _preview;
    /// <summary>
    /// Free text parsed as a whole number when ApplyStoryStartValue runs.
    /// </summary>
    [ObservableProperty] private string _storyStartValueText = "0";
    /// <summary>
    /// Each change re-evaluates whether AddRelationshipStartCommand can run, and notifies
    /// CanAddRelationshipStartNow.
    /// </summary>
    [ObservableProperty][NotifyCanExecuteChangedFor(nameof(AddRelationshipStartCommand))][NotifyPropertyChangedFor(nameof(CanAddRelationshipStartNow))] private string _newRelationshipScoreText = "0";
    /// <summary>
    /// The exact trait editors whose PropertyChanged is hooked. Unsubscribing walks this list
    /// rather than FlatTraits, so the handlers are removed even after FlatTraits has been resynced.
    /// </summary>
    private readonly List<TraitEditorViewModel> _subscribedFlatTraits = [];
    /// <summary>
    /// Target picked for a new relationship start. It must be non-null before the add command can
    /// run.
    /// </summary>
    [ObservableProperty][NotifyCanExecuteChangedFor(nameof(AddRelationshipStartCommand))][NotifyPropertyChangedFor(nameof(CanAddRelationshipStartNow))] private ArcEntityChoice? _newRelationshipTarget;
    /// <summary>
    /// Built once in the constructor. Its lambdas read _tag.TraitFolder each time they run, so they
    /// follow later changes to the tree.
    /// </summary>
    private readonly TraitTreeReorderController _traitReorder;
    /// <summary>
    /// Holds a TraitEditorViewModel, a TraitFolderNodeViewModel or null; other types read as no
    /// selection.
    /// </summary>
    private object? _selectedTraitItem;
    /// <summary>
    /// Upper bound on the number of columns ReverseRelationshipColumns splits the groups into.
    /// </summary>
    private const int ReferenceRelationshipColumnCount = 3;
    /// <summary>
    /// When this changes, ShowTraitTreeView is notified as its inverse.
    /// </summary>
    [ObservableProperty] private bool _showArticleView;

    /// <summary>Relationship rows shown in the relationships section.</summary>
    public ObservableCollection<TagRelationshipEditorRowVm> RelationshipEditorRows { get; } = [];

    /// <summary>Choices available when creating a new relationship seed.</summary>
    public ObservableCollection<ArcEntityChoice> RelationshipTargetChoices { get; } = [];

    /// <summary>
    /// Trait editors flattened once per tree rebuild, so keystrokes and
    /// derivations do not walk the tree. Rebuilt together with <see cref="Traits"/>.
    /// </summary>
    public ObservableCollection<TraitEditorViewModel> FlatTraits { get; } = [];

    /// <summary>
    /// The tag's trait tree (folders and traits).
    /// </summary>
    public ObservableCollection<object> Traits { get; } = [];

    /// <summary>
    /// Trait keys the user can add to this tag's trait tree.
    /// </summary>
    public ObservableCollection<TraitKey> AvailableTraitKeys { get; } = [];

    /// <summary>
    /// These collections are filled in place only by ApplyReadPresentation and BuildThreadWarnings.
    /// They are exposed as read-only lists so views bind to the same instances across refills.
    /// </summary>
    private readonly ObservableCollection<AppearanceEntryVm> _appearanceEntries = [];
    private readonly ObservableCollection<AppearanceRootVm> _appearanceRoots = [];
    private readonly ObservableCollection<StoryLinkEntryVm> _backlinkEntries = [];
    private readonly ObservableCollection<StoryLinkEntryVm> _containedEntries = [];
    private readonly ObservableCollection<BreadcrumbEntryVm> _containmentBreadcrumbs = [];
    private readonly ObservableCollection<StoryLinkRelationshipGroupVm> _relationshipGroups = [];
    private readonly ObservableCollection<StoryLinkRelationshipGroupVm> _reverseRelationshipGroups = [];
    private readonly ObservableCollection<ThreadAppearanceEntryVm> _threadAppearanceEntries = [];
    private readonly ObservableCollection<ThreadWarningEntryVm> _threadWarningEntries = [];

    /// <summary>
    /// Seeds the drafts from the tag, then builds the trait tree, the allowed trait keys and the
    /// relationship rows. Derived panels are left empty until a view attaches.
    /// </summary>
    public TagEditorViewModel(LibraryViewModel library, BaseTag tag, Elvoro.AppDomain.Project.CommandManager? history = null)
        : base(library.MutationEvents, history)
    {
        _library = library;
        _tag = tag;
        // Backing fields are assigned directly so the generated change handlers do not run.
        // Setting IsImportant through its property would execute a command during construction.
        _name = tag.Name;
        _colorHex = tag.Color.BodyColor;
        _isImportant = tag.IsImportant;
        _storyStartValueText = tag.StoryStartValue.ToString();
        // The gallery receives this editor's Execute, so its edits use the same history and
        // refresh path.
        Gallery = new TagGalleryViewModel(library, tag, Execute);
        // Created before BuildTraits so the reorder controller exists before the tree is first
        // built.
        _traitReorder = BuildTraitReorder();
        BuildTraits();
        BuildAvailableTraitKeys();
        BuildRelationshipEditorRows();
    }

    /// <summary>Schedules the derived fill and subscribes to open-window presence.</summary>
    protected override void OnFirstViewAttached()
    {
        // The derived panels are filled after the first paint, not before it.
        ScheduleDerivedFill();
        // Both handlers are removed in OnLastViewDetached, so the writer service does not keep
        // calling into an editor with no view.
        _library.WriterService.PaneActivated += OnPaneActivatedElsewhere;
        _library.WriterService.PaneClosed += OnPaneClosedElsewhere;
        // The events only report later changes, so the current presence is read once here.
        IsOpenElsewhere = _library.WriterService.IsOpenElsewhere(_tag.Id.Value);
    }

    /// <summary>Releases the open-window presence subscription.</summary>
    protected override void OnLastViewDetached()
    {
        _library.WriterService.PaneActivated -= OnPaneActivatedElsewhere;
        _library.WriterService.PaneClosed -= OnPaneClosedElsewhere;
    }

    /// <summary>
    /// Events for other entities are ignored.
    /// </summary>
    private void OnPaneActivatedElsewhere(Guid entityId)
    {
        if (entityId == _tag.Id.Value) IsOpenElsewhere = true;
    }

    /// <summary>
    /// Mirror of the activation handler: a matching id clears the flag.
    /// </summary>
    private void OnPaneClosedElsewhere(Guid entityId)
    {
        if (entityId == _tag.Id.Value) IsOpenElsewhere = false;
    }

    /// <summary>
    /// Brings forward the pane where this tag is already open, through the writer service.
    /// </summary>
    [RelayCommand]
    private void ActivateWindow()
        => _library.WriterService.TryActivateExisting(_tag.Id.Value);

    // ---------- deferred derived fill ----------

    /// <summary>
    /// Derived panels (backlinks, appearances, relationship groups, containment,
    /// preview) are refilled after the first paint whenever this is set.
    /// </summary>
    private bool _derivedDirty = true;

    /// <summary>
    /// Posts the fill at background priority so the first paint lands first.
    /// Only posts while viewed and dirty.
    /// </summary>
    private void ScheduleDerivedFill()
    {
        // Nothing is posted while no view is attached or while the panels are already current.
        if (!IsViewed || !_derivedDirty) return;
        // Background priority lets pending render work run before the fill.
        Avalonia.Threading.Dispatcher.UIThread.Post(
            FillDerivedPanels, Avalonia.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Fills the analytics-derived panels from read facts projected once per fill
    /// (<see cref="Elvoro.AppDomain.Library.Reading.TagReadFactsProjector"/>).
    /// </summary>
    internal void FillDerivedPanels()
    {
        // Checked again when the posted call runs, because the view may have detached or an
        // earlier post may already have filled the panels. If OnFirstViewAttached and
        // RefreshFromDomain both post, the second call returns here.
        if (!IsViewed || !_derivedDirty) return;
        // Cleared before the work, so a refresh that happens during the fill can mark the panels
        // dirty again.
        _derivedDirty = false;
        // Projected once per fill from the manager, recycle bin and project map; every panel below
        // reads from this one result.
        TagReadFacts readFacts = new Elvoro.AppDomain.Library.Reading.TagReadFactsProjector(
            _library.Manager, _library.RecycleBin, _library.ProjectMap).Project(_tag);
        // Cached so name, color and trait text edits can rebuild the preview without projecting
        // again.
        _readFacts = readFacts;
        // One peek model supplies both the panel lists and the Preview property.
        TagPeekViewModel readPresentation = CreatePreview(readFacts);
        ApplyReadPresentation(readPresentation);
        // A fresh analysis service over the manager; here it is used only for the thread warnings.
        AnalysisService analysisService = new(_library.Manager);
        UpdatePovRole(readFacts.PovSceneCount);
        // Must run after ApplyReadPresentation, because warnings look up scene ids in the
        // appearance entries synced there.
        BuildThreadWarnings(analysisService);
        Preview = readPresentation;
        // The flags are computed and the collections change in place, so views learn of the refill
        // only from this notification.
        NotifyDerivedPanelsChanged();
    }

    /// <summary>
    /// The tag id doubles as the editor's id and as the key used with the writer service.
    /// </summary>
    public override Guid Id => _tag.Id.Value;
    public string TypeName => _tag.Type.Name;
    public bool IsCharacterTag => _tag is CharacterTag;
    public bool IsLocationTag => _tag is LocationTag;
    public ImageAsset? Profile => _tag.Profile;
    public string? ProfileGlyph => _tag.ProfileGlyph;
    /// <summary>
    /// The profile glyph's own color. Null reads as the complement of the tag
    /// body color, falling back to the body color itself.
    /// </summary>
    public string ProfileColorHex => _tag.ProfileColorHex ?? ColorComplement.HexOf(_tag.Color.BodyColor) ?? _tag.Color.BodyColor;
    /// <summary>
    /// The profile glyph's weight. Null reads Regular.
    /// </summary>
    public PhosphorWeight ProfileWeight
        => Elvoro.AvaloniaUI.Shared.Media.Phosphor.PhosphorGlyphs.ParseWeight(_tag.ProfileWeight);
    /// <summary>
    /// True when either a profile image or a profile glyph is set.
    /// </summary>
    public bool HasProfileArt => Profile is not null || ProfileGlyph is not null;

    /// <summary>
    /// The profile glyph's weight label (Thin / Light / Regular / Bold / Fill).
    /// Null reads as Regular; choosing Regular stores null. Ignored while no
    /// profile glyph is authored.
    /// </summary>
    public string ProfileWeightSelection
    {
        // A stored null weight reads as Regular.
        get => _tag.ProfileWeight ?? "Regular";
        [TeardownEchoSafe]
        set
        {
            // With no profile glyph authored, the new weight is dropped and nothing runs.
            if (_tag.ProfileGlyph is null) return;
            // Re-issues the full glyph command with the current glyph and color, so only the
            // weight changes. Regular is stored as null, so both forms read the same.
            Execute(new SetTagProfileGlyphCommand(
                _library.Definitions.FindTag, _tag.Id,
                _tag.ProfileGlyph,
                value == "Regular" ? null : value,
                _tag.ProfileColorHex));
        }
    }
    /// <summary>
    /// The icon glyph's weight label; Null reads Regular with the same
    /// setter rules as <see cref="ProfileWeightSelection"/>.
    /// </summary>
    public string IconWeightSelection
    {
        // A stored null icon weight reads as Regular.
        get => _tag.IconWeight ?? "Regular";
        [TeardownEchoSafe]
        set
        {
            // With no icon glyph authored, the new weight is dropped and nothing runs.
            if (_tag.IconGlyph is null) return;
            // Keeps the current icon glyph and color and writes only the weight, storing Regular
            // as null.
            Execute(new SetTagGlyphCommand(
                _library.Definitions.FindTag, _tag.Id,
                _tag.IconGlyph,
                value == "Regular" ? null : value,
                _tag.IconColorHex));
        }
    }
    /// <summary>
    /// Only the tag's own icon image; the type's image is not used here.
    /// </summary>
    public ImageAsset? Icon => _tag.Icon;
    /// <summary>
    /// A glyph made only of whitespace does not count as an own icon.
    /// </summary>
    public bool HasOwnIcon => Icon is not null || !string.IsNullOrWhiteSpace(_tag.IconGlyph);
    /// <summary>
    /// The icon slot's image: the tag's own image, or its type's image when
    /// none is authored.
    /// </summary>
    public ImageAsset? IdentityIconImage => _tag.Icon ?? _tag.Type.IconAsset;
    /// <summary>
    /// Whether the authored glyph shows in the icon slot (no image present).
    /// </summary>
    public bool ShowIdentityIconGlyph => IdentityIconImage is null && TagIconLadder.HasAuthoredGlyph(_tag);
    /// <summary>
    /// The type name shows only when the icon slot has neither image nor glyph.
    /// </summary>
    public bool ShowTypeName => IdentityIconImage is null && string.IsNullOrWhiteSpace(IdentityIconGlyph);
    /// <summary>The icon slot's glyph, ladder-resolved.</summary>
    public string? IdentityIconGlyph => TagIconLadder.AuthoredGlyph(_tag);
    /// <summary>The icon slot's weight, ladder-resolved.</summary>
    public PhosphorWeight IdentityIconWeight => TagIconLadder.Weight(_tag);
    /// <summary>The icon slot's glyph color as hex, ladder-resolved.</summary>
    public string? IdentityIconColorHex => TagIconLadder.ColorHex(_tag);
    /// <summary>The icon's authored weight when the tag authors its own glyph,
    /// else the type's.</summary>
    private string? IdentityIconWeightRaw
        => string.IsNullOrWhiteSpace(_tag.IconGlyph)
            ? _tag.Type.IconWeight
            : _tag.IconWeight;
    /// <summary>
    /// Same value as HasProfileArt, so a glyph also counts as a profile image.
    /// </summary>
    public bool HasProfileImage => HasProfileArt;
    /// <summary>
    /// Whether the identity picture takes clicks to pick a profile or icon; false while the
    /// library has no icon picker, since both pick commands then do nothing.
    /// </summary>
    public bool CanEdit => _library.IconPicker is not null;

    /// <summary>
    /// The gallery of images attached to this tag.
    /// </summary>
    public TagGalleryViewModel Gallery { get; }

    /// <summary>
    /// Only the fill and RefreshPreview set this, which is why the setter is private.
    /// </summary>
    public TagPeekViewModel? Preview
    {
        get => _preview;
        private set => SetProperty(ref _preview, value);
    }
    /// <summary>
    /// Injected by the owning window: opens the shared image-asset picker.
    /// Null = picking unavailable.
    /// </summary>
    internal Func<AssetKind, string?, string?, Task<ImageAsset?>>? ImageAssetPicker { get; set; }

    /// <summary>
    /// Shorthand for the library's registry; it is read on each use, not cached.
    /// </summary>
    private TagRegistry Registry => _library.Registry;

    /// <summary>
    /// Pushes every pending text draft in this order. ApplyStoryStartValue and
    /// ApplyRelationshipStarts each run their command even when nothing changed.
    /// </summary>
    public void CommitAllEdits()
    {
        ApplyName();
        ApplyColor();
        ApplyStoryStartValue();
        ApplyRelationshipStarts();
    }

    /// <summary>
    /// Every command from this editor and its gallery passes through here.
    /// </summary>
    protected override void Execute(Command command)
    {
        // On success the whole library refreshes. A no-op command fails without a message.
        // History listeners are notified whether the command succeeded or not.
        CommandResult result = ActiveHistory.Execute(command);
        // On success the whole library refreshes. A failure with a message other than NoOp is
        // reported; a NoOp failure stays silent.
        if (result.Success) _library.Refresh();
        else if (result.Error is { Type: not CommandErrorType.NoOp } error)
            _library.ReportError(error.Message);
        // Runs after both success and failure.
        NotifyHistoryChanged();
    }

    /// <summary>
    /// Overwrites the text drafts with the tag's values, so uncommitted name and color edits are
    /// lost. The computed properties read _tag directly and change only when notified, hence the
    /// explicit list below.
    /// </summary>
    public override void RefreshFromDomain()
    {
        // Going through the property runs OnNameChanged, which rebuilds the preview with the
        // stored name.
        Name = _tag.Name;
        ColorHex = _tag.Color.BodyColor;
        // Uses SyncIsImportant rather than the property, so reading the value back does not
        // execute another command.
        SyncIsImportant(_tag.IsImportant);
        StoryStartValueText = _tag.StoryStartValue.ToString();
        OnPropertyChanged(nameof(Profile));
        OnPropertyChanged(nameof(ProfileGlyph));
        OnPropertyChanged(nameof(ProfileColorHex));
        OnPropertyChanged(nameof(ProfileWeight));
        OnPropertyChanged(nameof(ProfileWeightSelection));
        OnPropertyChanged(nameof(IconWeightSelection));
        OnPropertyChanged(nameof(HasProfileArt));
        OnPropertyChanged(nameof(Icon));
        OnPropertyChanged(nameof(HasOwnIcon));
        OnPropertyChanged(nameof(IdentityIconImage));
        OnPropertyChanged(nameof(IdentityIconGlyph));
        OnPropertyChanged(nameof(IdentityIconWeight));
        OnPropertyChanged(nameof(IdentityIconColorHex));
        OnPropertyChanged(nameof(ShowIdentityIconGlyph));
        OnPropertyChanged(nameof(ShowTypeName));
        OnPropertyChanged(nameof(HasProfileImage));
        // The gallery re-reads its own images from the tag.
        Gallery.RefreshFromDomain();
        // The tree is rebuilt after the drafts, and the previous selection is restored inside
        // BuildTraits.
        BuildTraits();
        BuildAvailableTraitKeys();
        BuildRelationshipEditorRows();
        // Rebuilds the preview from the cached facts right away; a full reprojection follows in
        // the scheduled fill.
        RefreshPreview();
        // The derived panels refill on the next render pass.
        _derivedDirty = true;
        // Posts a refill only while a view is attached; otherwise the dirty flag waits for the
        // next attach.
        ScheduleDerivedFill();
    }

    /// <summary>
    /// Runs on every checkbox change. Equal values are skipped, so the resync below does not loop.
    /// </summary>
    private void ApplyIsImportant()
    {
        if (IsImportant == _tag.IsImportant) return;
        // Applied at once, not held as a draft.
        Execute(new SetTagImportantCommand(_library.Definitions.FindTag, _tag.Id, IsImportant));
        // Snaps the checkbox back to what the tag holds. If the command failed and the tag still
        // says false, the box shows false again.
        SyncIsImportant(_tag.IsImportant);
    }

    /// <summary>
    /// Writes the backing field and raises the notification by hand, so OnIsImportantChanged and
    /// its command do not run.
    /// </summary>
    private void SyncIsImportant(bool value)
    {
        _isImportant = value;
        OnPropertyChanged(nameof(IsImportant));
    }

    /// <summary>
    /// Color edits show in the preview before they are committed.
    /// </summary>
    partial void OnColorHexChanged(string value) => RefreshPreview();

    /// <summary>
    /// Name edits also refresh ArticleBlocks and the preview before they are committed.
    /// </summary>
    partial void OnNameChanged(string value)
    {
        OnPropertyChanged(nameof(ArticleBlocks));
        RefreshPreview();
    }

    /// <summary>
    /// Makes the important flag apply as soon as the user toggles it.
    /// </summary>
    partial void OnIsImportantChanged(bool value) => ApplyIsImportant();

    /// <summary>
    /// Keeps ShowTraitTreeView in step with the article toggle.
    /// </summary>
    partial void OnShowArticleViewChanged(bool value) => OnPropertyChanged(nameof(ShowTraitTreeView));

    /// <summary>
    /// Rebuilds only the preview, not the panel collections, from facts cached by the last fill.
    /// </summary>
    private void RefreshPreview()
    {
        // Before the first fill there are no facts yet, so the preview stays null.
        if (_readFacts is null)
            return;
        Preview = CreatePreview(_readFacts);
    }

    /// <summary>
    /// Uses the draft Name and ColorHex rather than the tag's stored values, so the preview shows
    /// uncommitted edits.
    /// </summary>
    private TagPeekViewModel CreatePreview(TagReadFacts readFacts)
        => new(
            _tag,
            readFacts,
            Name,
            ColorHex,
            ArticleBlocks,
            _library.Registry);

    /// <summary>
    /// The title follows the draft name, so it shows unsaved renames.
    /// </summary>
    public override string DisplayTitle => Name;

    /// <summary>
    /// Tags can always be renamed from the title bar.
    /// </summary>
    public override bool CanRenameSubject => true;

    /// <summary>
    /// Editing the title edits the name draft itself.
    /// </summary>
    public override string TitleDraft
    {
        get => Name;
        set => Name = value;
    }

    /// <summary>
    /// Applying the title is the same as applying the name.
    /// </summary>
    public override IRelayCommand ApplyTitleCommand => ApplyNameCommand;

    /// <summary>
    /// The library, id and name are copied into locals, so the command factory uses the name as it
    /// was when this method ran.
    /// </summary>
    [RelayCommand]
    private void ApplyName()
    {
        LibraryViewModel library = _library;
        TagId id = _tag.Id;
        string newName = Name;
        // The registry is passed as a lambda, so the rename command reads the registry only when
        // it runs.
        Commit(newName, _tag.Name, () => new RenameTagCommand(() => library.Registry, library.Definitions.FindTag, id, newName));
    }

    /// <summary>
    /// Commits the color draft, comparing it with the stored body color; the draft is parsed with
    /// ItemColor.FromHex.
    /// </summary>
    [RelayCommand]
    private void ApplyColor() => Commit(
        ColorHex,
        _tag.Color.BodyColor,
        () => new RecolorTagCommand(_library.Definitions.FindTag, _tag.Id, ItemColor.FromHex(ColorHex)));

    /// <summary>
    /// Non-character tags reset all three POV fields. For a character, 0 or less gives Not POV, 1
    /// gives POV, 1 scene, and 3 gives POV, 3 scenes.
    /// </summary>
    private void UpdatePovRole(int povSceneCount)
    {
        if (_tag is not CharacterTag)
        {
            PovRoleText = string.Empty;
            PovSceneCount = 0;
            IsPovCharacter = false;
            return;
        }
        PovSceneCount = povSceneCount;
        PovRoleText = povSceneCount <= 0
            ? "Not POV"
            : $"POV, {povSceneCount} scene{(povSceneCount == 1 ? "" : "s")}";
        // Derived from the same count as the text, so the two never disagree.
        IsPovCharacter = povSceneCount > 0;
    }

    /// <summary>
    /// The only command to commit the story start value; CommitAllEdits also calls it.
    /// </summary>
    [RelayCommand]
    private void ApplyStoryStartValue()
    {
        // Parsed with the current culture and integer rules, so text such as 1.5 or an empty box
        // fails.
        if (!int.TryParse(StoryStartValueText, out int startValue))
        {
            // On failure the error is reported and the box is reset to the stored value; no
            // command runs.
            _library.ReportError("Story start value must be a whole number.");
            StoryStartValueText = _tag.StoryStartValue.ToString();
            return;
        }

        Execute(new SetTagStoryStartValueCommand(_library.Definitions.FindTag, _tag.Id, startValue));
    }

    /// <summary>
    /// The picker callback sets the draft and commits it straight away, so a picked color does not
    /// wait for CommitAllEdits.
    /// </summary>
    [RelayCommand]
    private Task PickColor() => RunColorPickerAsync(ColorHex, hex =>
    {
        ColorHex = hex;
        ApplyColor();
    });

    /// <summary>
    /// Clears the profile image and the profile glyph as one undo unit.
    /// </summary>
    [RelayCommand]
    private void ClearProfileImage()
    {
        // The image is cleared first and the glyph second, in one batch, so a single undo restores
        // both.
        Execute(new BatchCommand(new Command[]
        {
            SetTagImageCommand.ForProfile(_library.Definitions.FindTag, _tag.Id, null, _library.Definitions.FindImageAsset),
            new SetTagProfileGlyphCommand(_library.Definitions.FindTag, _tag.Id, null, null, null),
        }));
    }

    /// <summary>Clears the authored icon image and icon glyph as one undo unit.</summary>
    [RelayCommand]
    private void ClearIcon()
    {
        // With no own image or glyph there is nothing to clear, so no command runs.
        if (!HasOwnIcon) return;
        Execute(new BatchCommand(new Command[]
        {
            SetTagImageCommand.ForIcon(_library.Definitions.FindTag, _tag.Id, null, _library.Definitions.FindImageAsset),
            new SetTagGlyphCommand(_library.Definitions.FindTag, _tag.Id, null, null, null),
        }));
    }

    [RelayCommand]
    private async Task PickProfileImage()
    {
        // Without a picker the command does nothing, which is why CanEdit checks the same
        // property.
        Func<string, string?, Task<AssetPick?>>? picker = _library.IconPicker;
        if (picker is null) return;
        // The picker is seeded with the stored glyph color, or the complement of the body color
        // when none is stored.
        string color = _tag.ProfileColorHex ?? ColorComplement.HexOf(_tag.Color.BodyColor)!;
        // A null pick means the user cancelled.
        AssetPick? pick = await picker(color, _tag.ProfileWeight);
        if (pick is null) return;
        // The library may have closed while the picker was open, so no command runs after that.
        if (!_library.IsLive) return; // close guard
        // An asset in the pick wins over a glyph key.
        if (pick.Asset is { } asset)
        {
            // Clears the glyph and sets the image in one batch, so the profile slot holds one or
            // the other and undoes as a unit.
            Execute(new BatchCommand(new Command[]
            {
                new SetTagProfileGlyphCommand(
                    _library.Definitions.FindTag, _tag.Id, null, null, null),
                SetTagImageCommand.ForProfile(_library.Definitions.FindTag, _tag.Id, asset.Id, _library.Definitions.FindImageAsset),
            }));
        }
        else if (pick.GlyphKey is { } key)
        {
            // Reverse order of the image branch: clear the image, then set glyph, weight and
            // color.
            Execute(new BatchCommand(new Command[]
            {
                SetTagImageCommand.ForProfile(_library.Definitions.FindTag, _tag.Id, null, _library.Definitions.FindImageAsset),
                new SetTagProfileGlyphCommand(
                    _library.Definitions.FindTag, _tag.Id, key,
                    pick.GlyphWeight, pick.GlyphColorHex),
            }));
        }
    }

    /// <summary>
    /// An image file dropped on the editor is imported and lands in the
    /// profile slot, clearing the profile glyph in the same batch.
    /// </summary>
    public async Task AddDroppedImagesAsync(IReadOnlyList<Avalonia.Platform.Storage.IStorageFile> files)
    {
        // Only the first file is used; dropping three images imports just the first. Without an
        // importer nothing happens.
        if (files.Count == 0 || _library.ImageFilesImporter is not { } importer) return;
        IReadOnlyList<ImageAsset> assets = await importer(new[] { files[0] });
        // The importer may return no assets, for example when the file is not an image it can
        // read.
        if (assets.Count == 0) return;
        // The import is awaited, so the library may have closed in the meantime.
        if (!_library.IsLive) return; // close guard
        // The imported image replaces any profile glyph in one undo step.
        Execute(new BatchCommand(new Command[]
        {
            new SetTagProfileGlyphCommand(
                _library.Definitions.FindTag, _tag.Id, null, null, null),
            SetTagImageCommand.ForProfile(_library.Definitions.FindTag, _tag.Id, assets[0].Id, _library.Definitions.FindImageAsset),
        }));
    }

    /// <summary>
    /// Picks an icon image or glyph. The slot is exclusive: setting one side
    /// clears the other in the same batch.
    /// </summary>
    [RelayCommand]
    private async Task PickIconImage()
    {
        // Same flow as PickProfileImage, but for the icon slot and its own stored color and
        // weight.
        Func<string, string?, Task<AssetPick?>>? picker = _library.IconPicker;
        if (picker is null) return;
        string color = _tag.IconColorHex ?? ColorComplement.HexOf(_tag.Color.BodyColor)!;
        AssetPick? pick = await picker(color, _tag.IconWeight);
        if (pick is null) return;
        // Guards against running commands after the library has closed during the await.
        if (!_library.IsLive) return; // close guard
        if (pick.Asset is { } asset)
        {
            // Built once and used in either branch below.
            SetTagImageCommand imageCommand = SetTagImageCommand.ForIcon(_library.Definitions.FindTag, _tag.Id, asset.Id, _library.Definitions.FindImageAsset);
            // A batch is used only when a glyph must be cleared; otherwise the image command runs
            // alone.
            if (_tag.IconGlyph is not null)
            {
                Execute(new BatchCommand(new Command[]
                {
                    new SetTagGlyphCommand(
                        _library.Definitions.FindTag, _tag.Id, null, null, null),
                    imageCommand,
                }));
            }
            else
            {
                Execute(imageCommand);
            }
        }
        else if (pick.GlyphKey is { } key)
        {
            // Carries the weight and color the picker returned along with the key.
            var glyphCommand = new SetTagGlyphCommand(
                _library.Definitions.FindTag, _tag.Id, key,
                pick.GlyphWeight, pick.GlyphColorHex);
            // Clears an existing icon image first, so the slot never holds both.
            if (_tag.Icon is not null)
            {
                Execute(new BatchCommand(new Command[]
                {
                    SetTagImageCommand.ForIcon(_library.Definitions.FindTag, _tag.Id, null, _library.Definitions.FindImageAsset),
                    glyphCommand,
                }));
            }
            else
            {
                Execute(glyphCommand);
            }
        }
    }

    // Color pickers for the icon and profile glyphs.
    [RelayCommand]
    private Task PickIconColor() => RunColorPickerAsync(IdentityIconColorHex, hex =>
        Execute(new SetTagGlyphCommand(
            _library.Definitions.FindTag, _tag.Id,
            IdentityIconGlyph, IdentityIconWeightRaw, hex)));

    /// <summary>
    /// Keeps the current profile glyph and stored weight and changes only the color.
    /// </summary>
    [RelayCommand]
    private Task PickProfileColor() => RunColorPickerAsync(ProfileColorHex, hex =>
        Execute(new SetTagProfileGlyphCommand(
            _library.Definitions.FindTag, _tag.Id,
            ProfileGlyph, _tag.ProfileWeight, hex)));

    /// <summary>
    /// Most negative supported relationship start score.
    /// </summary>
    public static decimal MinimumRelationshipScore => int.MinValue;

    /// <summary>
    /// Most positive supported relationship start score.
    /// </summary>
    public static decimal MaximumRelationshipScore => int.MaxValue;

    /// <summary>
    /// Target choices leave out this tag and are ordered by type name, then by tag name.
    /// </summary>
    private void BuildRelationshipEditorRows()
    {
        var choices = Registry.Tags.Items
            .Where(tag => tag.Id != _tag.Id)
            .OrderBy(tag => tag.Type.Name)
            .ThenBy(tag => tag.Name)
            .Select(tag => new ArcEntityChoice(tag.Id, tag.Name, tag.Type.Name, tag))
            .ToList();
        // Reconciled in place so open dropdowns keep their selection.
        CollectionSync.SyncInPlace(RelationshipTargetChoices, choices);

        // Rows are matched to the tag's relationship starts by target id. Matching rows are
        // updated in place and new targets get fresh rows.
        CollectionSync.ReconcileById(
            RelationshipEditorRows,
            _tag.RelationshipStarts,
            seed => new TagId(seed.TargetTagId),
            row => row.TargetTagId,
            seed =>
            {
                // The seed stores a raw id, wrapped here as a TagId for lookup.
                TagId target = new(seed.TargetTagId);
                BaseTag? targetTag = _library.Definitions.FindTag(target);
                // A target that cannot be found shows its raw id as its name and an empty color.
                string name = targetTag?.Name ?? seed.TargetTagId.ToString();
                string colorHex = targetTag?.Color.BodyColor ?? string.Empty;
                return new TagRelationshipEditorRowVm(
                    target,
                    name,
                    colorHex,
                    seed.StartScore,
                    RemoveRelationshipStart,
                    ApplyRelationshipStarts,
                    targetTag?.Icon ?? targetTag?.Type.IconAsset,
                    targetTag is null ? null : TagIconLadder.AuthoredGlyph(targetTag),
                    targetTag is null ? PhosphorWeight.Regular : TagIconLadder.Weight(targetTag));
            },
            (seed, row) =>
            {
                // Existing rows re-read the target's color and icon, since these can change while
                // the row is kept.
                BaseTag? targetTag = _library.Definitions.FindTag(row.TargetTagId);
                row.ColorHex = targetTag?.Color.BodyColor ?? string.Empty;
                row.SyncIdentity(
                    targetTag?.Icon ?? targetTag?.Type.IconAsset,
                    targetTag is null ? null : TagIconLadder.AuthoredGlyph(targetTag),
                    targetTag is null ? PhosphorWeight.Regular : TagIconLadder.Weight(targetTag));
                // Rows are keyed and rebound by target id alone.
                row.Score = seed.StartScore;
                // The same row instance is returned, so its bindings stay in place.
                return row;
            });

        // The add inputs reset after every rebuild, including the one that follows a failed apply.
        NewRelationshipTarget = null;
        NewRelationshipScoreText = "0";
    }

    /// <summary>
    /// Writes the complete set of rows back to the tag as one command.
    /// </summary>
    [RelayCommand]
    private void ApplyRelationshipStarts()
    {
        var seeds = new List<TagRelationshipSeed>(RelationshipEditorRows.Count);
        foreach (TagRelationshipEditorRowVm row in RelationshipEditorRows)
        {
            // Rows with no target are skipped and left out of the saved list.
            if (row.TargetTagId == TagId.None) continue;
            // A score with a fraction, or outside the int range, fails here. For example 2.5
            // truncates to 2, which differs from 2.5.
            if (!TryRelationshipScore(row.Score, out int startScore))
            {
                _library.ReportError("Relationship start scores must be whole numbers.");
                // One bad row cancels the whole apply. The rows are rebuilt from the tag, so all
                // unsaved score edits are discarded.
                BuildRelationshipEditorRows();
                return;
            }
            seeds.Add(new TagRelationshipSeed(row.TargetTagId.Value, startScore));
        }

        // Replaces the tag's full list, so any start with no row is dropped.
        Execute(new SetTagRelationshipStartsCommand(_library.Definitions.FindTag, _tag.Id, seeds));
    }

    /// <summary>
    /// Whether a new relationship start can be added now.
    /// </summary>
    public bool CanAddRelationshipStartNow => CanAddRelationshipStart();

    /// <summary>
    /// Both a target and an integer score are needed before the add command can run.
    /// </summary>
    private bool CanAddRelationshipStart()
        => NewRelationshipTarget is not null && TryRelationshipScore(NewRelationshipScoreText, out _);

    [RelayCommand(CanExecute = nameof(CanAddRelationshipStart))]
    private void AddRelationshipStart()
    {
        // Checked again because the command can be invoked without consulting CanExecute.
        if (NewRelationshipTarget is null) return;
        if (!TryRelationshipScore(NewRelationshipScoreText, out int score))
        {
            _library.ReportError("Relationship start score must be a whole number.");
            return;
        }

        // A target that already has a row gets its score replaced instead of a second row.
        var existing = RelationshipEditorRows.FirstOrDefault(row => row.TargetTagId == NewRelationshipTarget.Id);
        if (existing is null)
        {
            // A target that cannot be found still gets a row, with an empty color and a Regular
            // weight glyph.
            BaseTag? targetTag = _library.Definitions.FindTag(NewRelationshipTarget.Id);
            string colorHex = targetTag?.Color.BodyColor ?? string.Empty;
            RelationshipEditorRows.Add(new TagRelationshipEditorRowVm(
                NewRelationshipTarget.Id, NewRelationshipTarget.Name, colorHex, score, RemoveRelationshipStart,
                ApplyRelationshipStarts, targetTag?.Icon ?? targetTag?.Type.IconAsset,
                targetTag is null ? null : TagIconLadder.AuthoredGlyph(targetTag),
                targetTag is null ? PhosphorWeight.Regular : TagIconLadder.Weight(targetTag)));
        }
        else existing.Score = score;
        // The new or updated row is written to the tag right away together with all the other
        // rows.
        ApplyRelationshipStarts();
    }

    /// <summary>
    /// Steps up by one; see StepNewRelationshipScore.
    /// </summary>
    [RelayCommand] private void IncrementNewRelationshipScore() => StepNewRelationshipScore(1);
    /// <summary>
    /// Steps down by one; see StepNewRelationshipScore.
    /// </summary>
    [RelayCommand] private void DecrementNewRelationshipScore() => StepNewRelationshipScore(-1);

    /// <summary>
    /// Steps the add-score text by delta. Text that does not parse counts as 0, so "abc" steps up
    /// to "1".
    /// </summary>
    private void StepNewRelationshipScore(int delta)
    {
        int current = TryRelationshipScore(NewRelationshipScoreText, out int score) ? score : 0;
        // Done in long so int.MaxValue + 1 does not overflow; the clamp then brings it back to
        // int.MaxValue.
        long next = (long)current + delta;
        next = Math.Clamp(next, int.MinValue, int.MaxValue);
        // Written in the current culture so the string overload of TryRelationshipScore parses it
        // back.
        NewRelationshipScoreText = next.ToString(CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Row scores are decimals. This accepts only whole values inside the int range and gives 0
    /// otherwise.
    /// </summary>
    private static bool TryRelationshipScore(decimal candidate, out int score)
    {
        if (decimal.Truncate(candidate) != candidate
            || candidate < int.MinValue
            || candidate > int.MaxValue)
        {
            score = 0;
            return false;
        }

        score = decimal.ToInt32(candidate);
        return true;
    }

    /// <summary>
    /// Integer style allows surrounding spaces and a leading sign, but not group separators or
    /// decimals, so "1,000" fails.
    /// </summary>
    private static bool TryRelationshipScore(string? candidate, out int score)
        => int.TryParse(
            candidate,
            NumberStyles.Integer,
            CultureInfo.CurrentCulture,
            out score);

    /// <summary>
    /// Saves every other row as the new list. The removed row is matched by reference, and the rows
    /// collection is not changed here.
    /// </summary>
    [RelayCommand]
    private void RemoveRelationshipStart(TagRelationshipEditorRowVm row)
    {
        // A null parameter does nothing.
        if (row is null) return;
        var seeds = new List<TagRelationshipSeed>(RelationshipEditorRows.Count);
        foreach (TagRelationshipEditorRowVm current in RelationshipEditorRows)
        {
            if (ReferenceEquals(current, row)) continue;
            if (current.TargetTagId == TagId.None) continue;
            // Same rule as ApplyRelationshipStarts: one invalid score cancels the removal and
            // rebuilds the rows.
            if (!TryRelationshipScore(current.Score, out int startScore))
            {
                _library.ReportError("Relationship start scores must be whole numbers.");
                BuildRelationshipEditorRows();
                return;
            }
            seeds.Add(new TagRelationshipSeed(current.TargetTagId.Value, startScore));
        }

        Execute(new SetTagRelationshipStartsCommand(_library.Definitions.FindTag, _tag.Id, seeds));
    }

    /// <summary>
    /// Id of the root folder of this tag's trait tree.
    /// </summary>
    internal Guid RootTraitFolderId => _tag.TraitFolder.Id.Value;

    /// <summary>
    /// The selected trait-tree item (a trait or a folder).
    /// </summary>
    public object? SelectedTraitItem
    {
        // Returns whatever item the tree last selected.
        get => _selectedTraitItem;
        set
        {
            // SelectedTrait is derived from this value, so it is notified only when the selection
            // actually changes.
            if (SetProperty(ref _selectedTraitItem, value))
                OnPropertyChanged(nameof(SelectedTrait));
        }
    }

    /// <summary>Selected trait for trait detail section. Null when folder or nothing selected.</summary>
    public TraitEditorViewModel? SelectedTrait => _selectedTraitItem as TraitEditorViewModel;

    /// <summary>
    /// Switches from the article view back to the trait tree and selects the
    /// requested trait.
    /// </summary>
    public void RequestSelectTrait(Guid traitId)
    {
        // The article view is turned off first so the tree is visible when the item is selected.
        ShowArticleView = false;
        // An unknown id clears the selection.
        SelectedTraitItem = FindTraitItemById(traitId);
    }

    // Saves the selected trait or folder, the article-view toggle and folder expansion.
    public void CaptureViewState(EditorViewState state)
    {
        // The selection is saved by id, not by instance, so it survives a rebuild of the tree.
        state.SelectedTraitItemId = CurrentSelectedTraitId();
        state.ShowArticleView = ShowArticleView;
        // Cleared first so folders that no longer exist do not stay in the saved state.
        state.TraitFolderExpansion.Clear();
        foreach (TraitFolderNodeViewModel folder in EnumerateTraitFolders(Traits))
            state.TraitFolderExpansion[folder.Id] = folder.IsExpanded;
    }

    /// <summary>
    /// Restores the toggle, folder expansion and selection captured by CaptureViewState.
    /// </summary>
    public void ApplyViewState(EditorViewState state)
    {
        ShowArticleView = state.ShowArticleView;
        foreach (TraitFolderNodeViewModel folder in EnumerateTraitFolders(Traits))
        {
            // Folders missing from the saved state keep their current expansion.
            if (state.TraitFolderExpansion.TryGetValue(folder.Id, out bool expanded))
                folder.IsExpanded = expanded;
        }

        // With no saved id the current selection is kept; a saved id that no longer exists clears
        // it.
        if (state.SelectedTraitItemId is { } selectedId)
            SelectedTraitItem = FindTraitItemById(selectedId);
    }

    /// <summary>
    /// Explicit ITraitTreeHost members hand the host the same live collections the editor binds to.
    /// </summary>
    IReadOnlyList<TraitKey> ITraitTreeHost.AvailableTraitKeys => AvailableTraitKeys;
    IReadOnlyList<object> ITraitTreeHost.TraitTreeItems => Traits;
    /// <summary>
    /// Built fresh on each read from the library's trait root and the keys allowed for this tag's
    /// type.
    /// </summary>
    IReadOnlyList<TraitPickerEntry> ITraitTreeHost.AvailableTraitEntries
        => TraitPickerEntries.Build(_library.Manager.TraitRoot, AvailableTraitKeys);

    /// <summary>
    /// Routes to the public RemoveTraitItem, which the reorder controller handles.
    /// </summary>
    void ITraitTreeHost.RemoveTraitItem(Guid itemId) => RemoveTraitItem(itemId);

    /// <summary>
    /// Removal, renaming, adding and reordering of trait items are all handled by the reorder
    /// controller.
    /// </summary>
    public void RemoveTraitItems(IReadOnlyList<Guid> itemIds) => _traitReorder.RemoveTraitItems(itemIds);

    public void RenameFolder(Guid folderId, string newName) => _traitReorder.RenameFolder(folderId, newName);

    public void AddTraitAfter(TraitKey key, Guid anchorId) => _traitReorder.AddTraitAfter(key, anchorId);

    public void AddFolderAfter(string folderName, Guid anchorId) => _traitReorder.AddFolderAfter(folderName, anchorId);

    public bool CanReorder(IReadOnlyList<Guid> draggedIds, Guid targetId, Elvoro.AvaloniaUI.Shared.Reordering.ReorderPlacement placement)
        => _traitReorder.CanReorder(draggedIds, targetId, placement);

    public bool Reorder(IReadOnlyList<Guid> draggedIds, Guid targetId, Elvoro.AvaloniaUI.Shared.Reordering.ReorderPlacement placement)
        => _traitReorder.Reorder(draggedIds, targetId, placement);

    /// <summary>
    /// Runs a trait text edit on the history as transient. Unlike Execute, it does not refresh the
    /// library or notify history listeners.
    /// </summary>
    private void ExecuteTraitTextTransient(Command command) => ActiveHistory.ExecuteTransient(command);

    /// <summary>
    /// The controller reads the root folder lazily and runs commands through Execute. Moves inside
    /// one folder and moves across folders use different command overloads. Warnings go to status
    /// notifications when there are any.
    /// </summary>
    private TraitTreeReorderController BuildTraitReorder()
        => new(
            () => _tag.TraitFolder,
            Execute,
            (source, dest, fromId, toId, index, sameFolder) => sameFolder
                ? new TagMoveItemCommand(() => _tag, () => dest, fromId, toId, index)
                : new TagMoveItemCommand(() => _tag, () => source, () => dest, fromId, toId, index),
            (folder, items, index) => new TagAddItemCommand(Registry, _tag, folder, items, index),
            (parent, ids) => new TagRemoveItemCommand(() => parent, ids),
            message => _library.StatusNotifications?.Warn(message));

    /// <summary>
    /// Order matters: note the selection, unhook the old editors, rebuild, flatten, hook the new
    /// editors, then restore the selection by id.
    /// </summary>
    private void BuildTraits()
    {
        // Read before the rebuild, because the rebuild may replace the selected instance.
        Guid? selectedId = CurrentSelectedTraitId();
        // Must come before repopulating, or handlers would remain on editors that are no longer
        // shown.
        UnsubscribeTraitEditors();
        // Trait text edits use the transient path; structural edits use Execute.
        TraitFolderNodeViewModel.PopulateEditable(Traits, _tag.TraitFolder, _library, Execute, ExecuteTraitTextTransient);
        var flat = new List<TraitEditorViewModel>();
        // Flattened in tree order, which is also the order ArticleBlocks pairs with.
        CollectFlatTraits(Traits, flat);
        // Reconciled in place so editors held across a rebuild stay bound.
        CollectionSync.SyncInPlace(FlatTraits, flat);
        // Hooks exactly the editors now in FlatTraits.
        SubscribeTraitEditors();
        OnPropertyChanged(nameof(ArticleBlocks));
        // Re-selects by id, so the selection follows a rebuilt item. If it is gone, it becomes
        // null.
        if (selectedId is { } currentId)
            SelectedTraitItem = FindTraitItemById(currentId);
    }

    /// <summary>
    /// Ids of both trait and folder selections, so either kind can be restored after a rebuild.
    /// </summary>
    private Guid? CurrentSelectedTraitId()
        => _selectedTraitItem switch
        {
            TraitEditorViewModel trait => trait.Id,
            TraitFolderNodeViewModel folder => folder.Id,
            _ => null
        };

    /// <summary>
    /// Walks depth first and yields each folder before its subfolders; trait items are skipped.
    /// </summary>
    private static IEnumerable<TraitFolderNodeViewModel> EnumerateTraitFolders(IEnumerable<object> items)
    {
        foreach (object? item in items)
        {
            if (item is not TraitFolderNodeViewModel folder) continue;
            yield return folder;
            foreach (TraitFolderNodeViewModel nested in EnumerateTraitFolders(folder.TraitItems))
                yield return nested;
        }
    }

    // Traits first, then folders.
    private object? FindTraitItemById(Guid id)
    {
        // FlatTraits is already flat, so traits are found without walking the tree.
        foreach (TraitEditorViewModel trait in FlatTraits)
            if (trait.Id == id) return trait;

        return FindFolderNode(Traits, id);
    }

    /// <summary>
    /// Returns the first folder with a matching id in depth-first order, or null.
    /// </summary>
    private static object? FindFolderNode(IEnumerable<object> items, Guid id)
    {
        foreach (object? item in items)
        {
            if (item is not TraitFolderNodeViewModel folder) continue;
            if (folder.Id == id) return folder;
            if (FindFolderNode(folder.TraitItems, id) is { } nested) return nested;
        }
        return null;
    }

    /// <summary>
    /// Adds traits in the order they appear in the tree, descending into each folder where it sits.
    /// </summary>
    private static void CollectFlatTraits(IEnumerable<object> items, ICollection<TraitEditorViewModel> flat)
    {
        foreach (object? item in items)
        {
            if (item is TraitEditorViewModel trait)
                flat.Add(trait);
            else if (item is TraitFolderNodeViewModel folder)
                CollectFlatTraits(folder.TraitItems, flat);
        }
    }

    /// <summary>
    /// Handled by the reorder controller, like the other trait edits.
    /// </summary>
    public void RemoveTraitItem(Guid itemId) => _traitReorder.RemoveTraitItem(itemId);

    // Every trait key allowed on this tag's type.
    private void BuildAvailableTraitKeys()
    {
        // Keeps registry order and includes only keys the registry allows on this tag's type.
        var keys = new List<TraitKey>();
        foreach (TraitKey key in Registry.TraitKeys.Items)
            if (Registry.IsAllowed(key, _tag.Type)) keys.Add(key);
        // Synced in place, so pickers bound to the collection keep their instance.
        CollectionSync.SyncInPlace(AvailableTraitKeys, keys);
    }

    /// <summary>
    /// Clears the tracking list first, so each editor is tracked once.
    /// </summary>
    private void SubscribeTraitEditors()
    {
        _subscribedFlatTraits.Clear();
        foreach (TraitEditorViewModel trait in FlatTraits)
        {
            // Hooks the inner editor's PropertyChanged rather than the trait view model's.
            trait.Editor.PropertyChanged += OnTraitEditorPropertyChanged;
            _subscribedFlatTraits.Add(trait);
        }
    }

    /// <summary>
    /// Unhooks the editors recorded at subscribe time, then forgets them.
    /// </summary>
    private void UnsubscribeTraitEditors()
    {
        foreach (TraitEditorViewModel trait in _subscribedFlatTraits)
            trait.Editor.PropertyChanged -= OnTraitEditorPropertyChanged;
        _subscribedFlatTraits.Clear();
    }

    // Trait text edits refresh the article blocks and the preview.
    private void OnTraitEditorPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only changes to EditorText matter here; other editor properties are ignored.
        if (e.PropertyName != "EditorText") return;
        OnPropertyChanged(nameof(ArticleBlocks));
        RefreshPreview();
    }

    /// <summary>
    /// Passes the root trait folder as the parent to remove from, through the normal history.
    /// </summary>
    [RelayCommand]
    private void RemoveTrait(Guid traitId)
        => Execute(new TagRemoveItemCommand(() => _tag.TraitFolder, [traitId]));

    /// <summary>Authors a new trait key and adds it to this tag's trait tree.</summary>
    public void AuthorAndAddTrait(string keyName, string placeholderText)
    {
        // Two steps: the new key is added to the library's trait root through the library's
        // Execute, then a trait using it is added to this tag's root folder through this editor's
        // Execute.
        TraitKey key = new(TraitKeyId.New(), keyName, placeholderText);
        var command = new AddTraitKeyCommand(
            _library.Manager, _library.RecycleBin, _library.Manager.TraitRoot, key,
            _library.HasRestorableTraitKeyReferences,
            onDivertedToRecycleBin: _library.NotifyDivertedToRecycleBin);
        var add = new Elvoro.AppDomain.Library.Tags.TagItems.Trait(key);
        var addCommand = new TagAddItemCommand(
            Registry, _tag, _tag.TraitFolder, [add], null);
        // Both commands are checked before either runs, so a failure in one leaves no half-done
        // state. Errors with an empty message are not reported.
        if (!command.CanExecute().Success)
        {
            if (command.CanExecute().Error is { Message.Length: > 0 } keyError)
                _library.ReportError(keyError.Message);
            return;
        }
        // The tag add is checked too, before the key command runs.
        if (!addCommand.CanExecute().Success)
        {
            if (addCommand.CanExecute().Error is { Message.Length: > 0 } addError)
                _library.ReportError(addError.Message);
            return;
        }
        _library.Execute(command);
        // If the key was not added, the tag item is not added either.
        if (!command.Executed) return;
        // Runs on this editor's history, so undo here removes the trait from the tag but not the
        // new key.
        Execute(addCommand);
    }

    [RelayCommand]
    private void AuthorTraitKey(string keyName)
    {
        // Blank names are ignored without an error.
        if (string.IsNullOrWhiteSpace(keyName)) return;
        // Builds the placeholder from the name, so Mood becomes "Enter Mood...".
        AuthorAndAddTrait(keyName, "Enter " + keyName + "...");
    }

    // Goes through history so undo removes it.
    [RelayCommand]
    private void AddTraitFolder(string folderName)
    {
        // Blank folder names are ignored.
        if (string.IsNullOrWhiteSpace(folderName)) return;
        var folder = new TraitFolder(folderName);
        // Appended to the root folder; the null index is passed through to TagAddItemCommand.
        Execute(new TagAddItemCommand(Registry, _tag, _tag.TraitFolder, [folder], null));
    }

    public IReadOnlyList<StoryLinkEntryVm> BacklinkEntries => _backlinkEntries;

    public IReadOnlyList<StoryLinkRelationshipGroupVm> RelationshipGroups => _relationshipGroups;

    public IReadOnlyList<StoryLinkRelationshipGroupVm> ReverseRelationshipGroups => _reverseRelationshipGroups;

    /// <summary>
    /// Deals the reverse groups round-robin into up to three columns. Five groups give 0 and 3,
    /// then 1 and 4, then 2. Zero groups give an empty list, so the modulo never runs.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<StoryLinkRelationshipGroupVm>> ReverseRelationshipColumns
    {
        get
        {
            int columnCount = Math.Min(ReferenceRelationshipColumnCount, _reverseRelationshipGroups.Count);
            return Enumerable.Range(0, columnCount)
                .Select(columnIndex => (IReadOnlyList<StoryLinkRelationshipGroupVm>)_reverseRelationshipGroups
                    .Where((_, index) => index % columnCount == columnIndex)
                    .ToList())
                .ToList();
        }
    }

    /// <summary>
    /// Like the other Has flags, this is notified only from NotifyDerivedPanelsChanged.
    /// </summary>
    public bool HasBacklinks => _backlinkEntries.Count > 0;
    public bool HasRelationships => _relationshipGroups.Count > 0;
    public bool HasReverseRelationships => _reverseRelationshipGroups.Count > 0;

    public IReadOnlyList<BreadcrumbEntryVm> ContainmentBreadcrumbs => _containmentBreadcrumbs;
    /// <summary>
    /// Set without a notification. Views learn of it through NotifyDerivedPanelsChanged.
    /// </summary>
    public bool ShowContainmentBreadcrumbs { get; private set; }
    public IReadOnlyList<StoryLinkEntryVm> ContainedEntries => _containedEntries;
    public bool HasContainedEntries => _containedEntries.Count > 0;
    /// <summary>
    /// The navigation section shows when there are breadcrumbs or contained entries.
    /// </summary>
    public bool HasNavigationSection => ShowContainmentBreadcrumbs || HasContainedEntries;
    /// <summary>
    /// The reference section shows when there are reverse relationships or backlinks.
    /// </summary>
    public bool HasReferenceSection => HasReverseRelationships || HasBacklinks;
    /// <summary>
    /// Simple backlinks show only when no reverse-relationship columns are shown.
    /// </summary>
    public bool ShowSimpleBacklinks => HasBacklinks && !HasReverseRelationships;

    public IReadOnlyList<AppearanceEntryVm> Appearances => _appearanceEntries;
    public IReadOnlyList<AppearanceRootVm> AppearanceRoots => _appearanceRoots;
    /// <summary>
    /// Decided by SceneContextLabel over the appearance scene titles.
    /// </summary>
    public bool HasDuplicateAppearanceTitles
        => SceneContextLabel.HasDuplicateTitles(_appearanceEntries.Select(entry => entry.SceneTitle));
    /// <summary>
    /// User-owned toggle for showing appearance context; off until enabled.
    /// </summary>
    public bool ShowAppearanceContext
    {
        // User-owned toggle with no link to the derived panels; no refresh resets it.
        get => _showAppearanceContext;
        set => SetProperty(ref _showAppearanceContext, value);
    }
    private bool _showAppearanceContext;
    public bool HasAppearances => _appearanceEntries.Count > 0;

    /// <summary>
    /// Whether this tag is of the default Thread type.
    /// </summary>
    public bool IsThreadTag => _tag.Type.Id.Equals(DefaultTagTypes.Thread.Id);

    /// <summary>
    /// The progression entries come from the read presentation; see ApplyReadPresentation.
    /// </summary>
    public IReadOnlyList<ThreadAppearanceEntryVm> ProgressionEntries => _threadAppearanceEntries;

    public bool HasProgressionEntries => _threadAppearanceEntries.Count > 0;
    public IReadOnlyList<ThreadWarningEntryVm> ThreadWarnings => _threadWarningEntries;
    public bool HasThreadWarnings => _threadWarningEntries.Count > 0;
    /// <summary>
    /// The story section shows when any of its three lists has entries.
    /// </summary>
    public bool HasStorySection => HasAppearances || HasProgressionEntries || HasThreadWarnings;

    /// <summary>
    /// The trait tree shows whenever the article view is off.
    /// </summary>
    public bool ShowTraitTreeView => !ShowArticleView;

    /// <summary>
    /// The trait tree flattened into ordered article blocks, built from the
    /// live trait editors' names, text and format runs.
    /// </summary>
    public IReadOnlyList<object> ArticleBlocks
        => TagArticleBlockBuilder.BuildLayout(
            _tag.TraitFolder,
            FlatTraits.Select(t => (t.Name, t.Editor.DisplayText, t.Editor.DisplayRuns)));

    /// <summary>Notifies every derived-panel property once.</summary>
    private void NotifyDerivedPanelsChanged()
    {
        // Needed because the flags are computed, the collections change in place, and two
        // properties are set without raising a notification.
        OnPropertyChanged(nameof(HasBacklinks));
        OnPropertyChanged(nameof(HasRelationships));
        OnPropertyChanged(nameof(HasReverseRelationships));
        OnPropertyChanged(nameof(ReverseRelationshipColumns));
        OnPropertyChanged(nameof(ShowContainmentBreadcrumbs));
        OnPropertyChanged(nameof(ContainmentRelationshipText));
        OnPropertyChanged(nameof(HasContainedEntries));
        OnPropertyChanged(nameof(HasNavigationSection));
        OnPropertyChanged(nameof(HasReferenceSection));
        OnPropertyChanged(nameof(ShowSimpleBacklinks));
        OnPropertyChanged(nameof(HasAppearances));
        OnPropertyChanged(nameof(HasDuplicateAppearanceTitles));
        OnPropertyChanged(nameof(HasProgressionEntries));
        OnPropertyChanged(nameof(HasThreadWarnings));
        OnPropertyChanged(nameof(HasStorySection));
    }

    /// <summary>
    /// Copies the peek model's lists into the editor's long-lived collections in place, so existing
    /// bindings keep working.
    /// </summary>
    private void ApplyReadPresentation(TagPeekViewModel readPresentation)
    {
        CollectionSync.SyncInPlace(_backlinkEntries, readPresentation.BacklinkEntries);
        CollectionSync.SyncInPlace(_relationshipGroups, readPresentation.RelationshipGroups);
        CollectionSync.SyncInPlace(_reverseRelationshipGroups, readPresentation.ReverseRelationshipGroups);
        CollectionSync.SyncInPlace(_containmentBreadcrumbs, readPresentation.ContainmentBreadcrumbs);
        CollectionSync.SyncInPlace(_containedEntries, readPresentation.ContainedEntries);
        CollectionSync.SyncInPlace(_appearanceEntries, readPresentation.AppearanceEntries);
        // The roots are built from _appearanceEntries after the sync above, so this line must
        // follow it.
        CollectionSync.SyncInPlace(
            _appearanceRoots,
            Elvoro.AvaloniaUI.TagReading.AppearanceRootVm.Create(_appearanceEntries));
        CollectionSync.SyncInPlace(_threadAppearanceEntries, readPresentation.ProgressionEntries);
        // These two are plain assignments; NotifyDerivedPanelsChanged announces them.
        ShowContainmentBreadcrumbs = readPresentation.ShowContainmentBreadcrumbs;
        ContainmentRelationshipText = readPresentation.ContainmentRelationshipText;
    }

    /// <summary>
    /// Set only by ApplyReadPresentation.
    /// </summary>
    public string ContainmentRelationshipText { get; private set; } = string.Empty;

    /// <summary>
    /// Tags that are not threads always get an empty list. Threads get one warning for each
    /// ImportantTagGap finding about this tag.
    /// </summary>
    private void BuildThreadWarnings(AnalysisService analysisService)
    {
        if (!IsThreadTag)
        {
            CollectionSync.SyncInPlace(_threadWarningEntries, new List<ThreadWarningEntryVm>());
            return;
        }
        List<ThreadWarningEntryVm> warnings = [];
        foreach (ReviewFinding finding in analysisService.ReviewFindings()
            .Where(finding => finding.Kind == ReviewFindingKind.ImportantTagGap && finding.TagId == _tag.Id.Value))
        {
            // The scene id is found by matching scene index among the appearance entries, and
            // stays null if no appearance matches.
            SceneId? sceneId = _appearanceEntries
                .FirstOrDefault(appearance => appearance.SceneIndex == finding.SceneIndex)?.SceneId;
            warnings.Add(new ThreadWarningEntryVm(finding.Message, sceneId));
        }
        // Synced in place, like the other derived collections.
        CollectionSync.SyncInPlace(_threadWarningEntries, warnings);
    }
}
