/*
 * Shows one marker attached to a scene, resolving the marker by id through a lookup function. If
 * the marker isn't found, it falls back to "(unknown)", grey "#808080" and a regular "map-pin"
 * glyph. The constructor and SyncFromDomain apply the same mapping from the resolved marker. The
 * constructor fills the backing fields, while SyncFromDomain goes through the properties so bound
 * views update. Remove builds a RemoveSceneMarkerCommand from the scene resolver and marker id,
 * and hands it to the host's executor.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elvoro.AppDomain.Beats;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AvaloniaUI.SceneReading;
using Elvoro.AvaloniaUI.Shell;
using Elvoro.AvaloniaUI.Shared.Media;
using Elvoro.Commands.AppDomain.Beats;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;
using Elvoro.Rendering.Media.Phosphor;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Rows;

/// <summary>
/// Row for an attached Marker on the Scene's Info tab. Carries a snapshot
/// of name/colour/icon for display plus a Remove button that fires a
/// RemoveSceneMarkerCommand. This row deliberately doesn't expose
/// marker rename / recolour / delete.
/// </summary>
public partial class SceneMarkerRowVm : ViewModelBase, ISceneMarkerReadPresentation
{
    private readonly MarkerId _markerId;
    private readonly Func<MarkerId, Marker?> _resolveMarker;
    private readonly Func<SceneData> _resolveScene;
    private readonly Action<Command> _executeSceneCommand;

    [ObservableProperty] private string _name;
    [ObservableProperty] private string _colorHex;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasIconAsset))]
    private ImageAsset? _iconAsset;

    [ObservableProperty]
    private string _iconGlyph = "map-pin";

    [ObservableProperty]
    private PhosphorWeight _iconWeight = PhosphorWeight.Regular;

    [ObservableProperty]
    private string _iconColorHex = "#808080";

    public SceneMarkerRowVm(
        MarkerId markerId,
        Func<SceneData> resolveScene,
        MarkerRegistry keyRegistry,
        Action<Command> executeSceneCommand,
        Func<MarkerId, Marker?>? resolveMarker = null)
    {
        _markerId = markerId;
        _resolveScene = resolveScene;
        // A supplied resolver wins; otherwise every lookup goes to the registry's FindById, so
        // each later SyncFromDomain reads the registry's current marker.
        _resolveMarker = resolveMarker ?? keyRegistry.FindById;
        _executeSceneCommand = executeSceneCommand;

        // Fields are written directly here, so no PropertyChanged fires during construction. These
        // fallbacks repeat those in SyncFromDomain, and the two must stay in step.
        var key = _resolveMarker(markerId);
        _name = key?.Name ?? "(unknown)";
        _colorHex = key?.ColorHex ?? "#808080";
        _iconAsset = key is null ? null : MarkerIconLadder.Asset(key);
        _iconGlyph = key is null ? "map-pin" : MarkerIconLadder.Glyph(key);
        _iconWeight = key is null ? PhosphorWeight.Regular : MarkerIconLadder.Weight(key);
        _iconColorHex = key is null ? "#808080" : MarkerIconLadder.EffectiveColorHex(key);
    }

public MarkerId MarkerId => _markerId;

    /// <summary>True when the icon ladder resolved to a custom asset; XAML picks Image vs Viewbox glyph.</summary>
    public bool HasIconAsset => IconAsset is not null;

    public ImageAsset? IconImage => IconAsset;

    /// <summary>
    /// Re-resolves the marker on each call, so a renamed or recoloured marker shows its new values,
    /// and one that can no longer be found shows the fallbacks. Assigning IconAsset also raises
    /// HasIconAsset, which switches the view between image and glyph.
    /// </summary>
    public void SyncFromDomain()
    {
        var key = _resolveMarker(_markerId);
        Name = key?.Name ?? "(unknown)";
        ColorHex = key?.ColorHex ?? "#808080";
        IconAsset = key is null ? null : MarkerIconLadder.Asset(key);
        IconGlyph = key is null ? "map-pin" : MarkerIconLadder.Glyph(key);
        IconWeight = key is null ? PhosphorWeight.Regular : MarkerIconLadder.Weight(key);
        IconColorHex = key is null ? "#808080" : MarkerIconLadder.EffectiveColorHex(key);
    }

    [RelayCommand]
    private void Remove()
    {
        // Hands the command the scene resolver function rather than a SceneData value.
        _executeSceneCommand(new RemoveSceneMarkerCommand(_resolveScene, _markerId));
    }
}
