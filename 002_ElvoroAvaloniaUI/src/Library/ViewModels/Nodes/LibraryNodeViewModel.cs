using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Library.Tags.TagItems;
using Elvoro.AppDomain.Project;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Background;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Scenes;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Tags;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Traits;
using Elvoro.AvaloniaUI.Shared.Media;
using Elvoro.AvaloniaUI.Shared.Media.Phosphor;
using Elvoro.AvaloniaUI.Shared.Reordering;
using Elvoro.AvaloniaUI.Shell;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Trees;
using Elvoro.Rendering.Media.Phosphor;
using PhosphorGlyphs = Elvoro.AvaloniaUI.Shared.Media.Phosphor.PhosphorGlyphs;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Nodes;

/// <summary>
/// A row in the project tree: rename in place, drag to reorder or move, and
/// expand or collapse.
/// </summary>
public abstract partial class LibraryNodeViewModel : ViewModelBase, IReorderNode
{
    /// <summary>
    /// Shared default for rows with no colour of their own, such as folders and trait keys.
    /// </summary>
    protected const string NeutralColorHex = "#9a8a70";

    public ObservableCollection<LibraryNodeViewModel> Children { get; } = [];

    [ObservableProperty]
    private string _colorHex;

    [ObservableProperty]
    public partial string EditingName { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool IsDropInto { get; set; }

    [ObservableProperty]
    public partial bool IsEditing { get; set; }

    /// <summary>
    /// Rows start expanded, so a freshly built tree shows every level until the user collapses it.
    /// </summary>
    [ObservableProperty]
    public partial bool IsExpanded { get; set; } = true;

    [ObservableProperty]
    public partial bool IsSelectedInNavigator { get; set; }

    [ObservableProperty]
    private string _name;

    [ObservableProperty]
    public partial string? Tooltip { get; set; }

    /// <summary>
    /// Fields are assigned directly rather than through the generated properties, so construction
    /// raises no change notifications.
    /// </summary>
    protected LibraryNodeViewModel(Guid id, string name, string colorHex)
    {
        Id = id;
        _name = name;
        _colorHex = colorHex;
    }

    /// <summary>
    /// Whether dropping onto this row moves things INTO it. False by default.
    /// </summary>
    public virtual bool IsDropFolder => false;

    public Guid Id { get; }

    /// <inheritdoc />
    public virtual bool IsDragSource => false;

    /// <summary>
    /// Recursive, so a very deep tree costs one stack frame per level; children are expanded after
    /// the parent is.
    /// </summary>
    public void ExpandSubtree()
    {
        IsExpanded = true;
        foreach (var child in Children) child.ExpandSubtree();
    }

    /// <summary>
    /// Mirrors ExpandSubtree: the node itself and every descendant end collapsed.
    /// </summary>
    public void CollapseSubtree()
    {
        IsExpanded = false;
        foreach (var child in Children) child.CollapseSubtree();
    }

    /// <summary>
    /// Whether this subtree is inspection-only: set on nodes added beneath a
    /// recycled folder and recursively down their subtree.
    /// </summary>
    public bool IsReadOnlyInspection { get; internal set; }

    /// <summary>
    /// Whether the row shows the semantic colour swatch.
    /// </summary>
    public virtual bool HasColorSwatch => true;

    /// <summary>True when the row accepts drops into it.</summary>
    public bool IsContainer => IsDropFolder;

    /// <summary>
    /// The persisted folder metadata this row edits (glyph, colour, weight).
    /// Non-null only on folder rows backed by an <see cref="IFolderIconSource"/>.
    /// </summary>
    public virtual IFolderIconSource? IconSource => null;

    /// <summary>
    /// The row's own authored icon-asset id, when it has one; otherwise the
    /// <see cref="IconSource"/> folder's.
    /// </summary>
    internal virtual Guid? AuthoredIconAssetId => IconSource?.IconAssetId;

    /// <summary>The authored icon's glyph weight; defaults to regular.</summary>
    public virtual PhosphorWeight IconWeight =>
        PhosphorGlyphs.ParseWeight(IconSource?.IconWeight);

    /// <summary>Whether this node carries its own authored icon.</summary>
    public virtual bool HasAuthoredIcon =>
        !string.IsNullOrWhiteSpace(IconSource?.IconGlyph);

    /// <summary>
    /// Whether the row uses its colour icon.
    /// </summary>
    public virtual bool UseColorIcon => false;

    /// <summary>The authored colour, or (as a fallback) the semantic colour.</summary>
    public virtual string AuthoredIconColorHex => IconSource?.IconColorHex ?? ColorHex;

    /// <summary>
    /// The image this row shows as its icon, when it has one; null otherwise.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasIconImage))]
    public partial ImageAsset? IconImage { get; set; }

    /// <summary>
    /// Kept current by the NotifyPropertyChangedFor on IconImage; anything else that changes this
    /// must raise the notification itself.
    /// </summary>
    public bool HasIconImage => IconImage != null;

    /// <summary>
    /// Re-raises every <see cref="IconSource"/>-backed property on the row
    /// that owns it.
    /// </summary>
    internal void NotifyAuthoredIconChanged()
    {
        // Icon, IconWeight, HasAuthoredIcon and AuthoredIconColorHex are computed from IconSource,
        // so the view only refreshes them when they are raised here by hand. A new
        // IconSource-backed property must be added to this list.
        OnPropertyChanged(nameof(Icon));
        OnPropertyChanged(nameof(IconWeight));
        OnPropertyChanged(nameof(HasAuthoredIcon));
        OnPropertyChanged(nameof(AuthoredIconColorHex));
    }

    /// <summary>
    /// Phosphor codepoint shown before the name. The authored glyph when
    /// set, otherwise the built-in semantic default per row kind.
    /// </summary>
    public virtual string Icon =>
        IconSource?.IconGlyph is { } glyph && !string.IsNullOrWhiteSpace(glyph)
            ? glyph
            : SemanticIcon;

    /// <summary>Semantic default glyph when no folder icon is authored.</summary>
    private string SemanticIcon => this switch
    {
        TagTypeNodeViewModel or TagNodeViewModel
            or RecycledTagTypeNodeViewModel or RecycledTagNodeViewModel => "tag",
        MetricKeyNodeViewModel or RecycledMetricKeyNodeViewModel => "gauge",
        TraitKeyNodeViewModel or RecycledTraitKeyNodeViewModel => "list-dashes",
        MarkerNodeViewModel or RecycledMarkerNodeViewModel => "map-pin",
        OutcomeNodeViewModel or RecycledOutcomeNodeViewModel => "check-circle",
        AssetNodeViewModel or RecycledAssetNodeViewModel => "image",
        SceneNodeViewModel or RecycledSceneNodeViewModel => "file-text",
        SceneFolderNodeViewModel f when f.IsSceneRoot && f.IsOnScreenRoot => "eye",
        SceneFolderNodeViewModel f when f.IsSceneRoot && f.IsPotentialRoot => "lightbulb",
        SceneFolderNodeViewModel f when f.IsSceneRoot => "eye-slash",
        BackgroundNoteNodeViewModel or RecycledBackgroundNoteNodeViewModel => "notebook",
        RecycledFolderNodeViewModel => "folder",
        _ => IsDropFolder ? "folder" : "file-text",
    };
}
