using System.Collections;
using CommunityToolkit.Mvvm.ComponentModel;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AvaloniaUI.Shell;
using Elvoro.Rendering.Media.Phosphor;

namespace Elvoro.AvaloniaUI.Shared.Hierarchy;

/// <summary>
/// One folder-like row of a <see cref="HierarchyTreeControl"/>: its icon (a glyph, or an image
/// when it has one), its name, where it came from, and its children. Its expanded state is kept
/// here so it survives the row being recycled.
/// </summary>
public partial class HierarchyNodeViewModel : ViewModelBase
{
    [ObservableProperty]
    private bool _isExpanded;

    public HierarchyNodeViewModel(
        string displayName,
        IEnumerable children,
        string icon = "folder",
        PhosphorWeight iconWeight = PhosphorWeight.Regular,
        string iconStyleClass = "",
        ImageAsset? imageIcon = null,
        string sourcePath = "")
    {
        DisplayName = displayName ?? string.Empty;
        Children = children ?? Array.Empty<object>();
        Icon = icon;
        IconWeight = iconWeight;
        IconStyleClass = iconStyleClass;
        ImageIcon = imageIcon;
        SourcePath = sourcePath;
    }

    public string DisplayName { get; }

    /// <summary>Phosphor glyph name of the row icon.</summary>
    public string Icon { get; }

    public PhosphorWeight IconWeight { get; }

    /// <summary>Style class of the icon ("authored-icon", "color-icon" or empty).</summary>
    public string IconStyleClass { get; }

    public ImageAsset? ImageIcon { get; }

    public bool HasImageIcon => ImageIcon is not null;

    /// <summary>Where the node's content came from, shown beside its name.</summary>
    public string SourcePath { get; }

    public IEnumerable Children { get; }
}
