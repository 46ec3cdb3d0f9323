/*
 * Wraps library markers as checkable picker rows and keeps a collection of those rows in step with
 * the project. MarkerChoiceFactory.Definitions collects the markers to offer, and Sync reconciles
 * an ObservableCollection against them by marker id. It builds a new MarkerChoice with the shared
 * callback for each new id and calls SyncMarker on rows it keeps. Each row computes its picker
 * icon and text from its current Marker, and changing IsChecked invokes the callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Elvoro.AppDomain.Beats;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Project;
using Elvoro.AvaloniaUI.Mvvm;
using Elvoro.AvaloniaUI.Shared.Media;
using Elvoro.AvaloniaUI.Shared.Picker;
using Elvoro.Core.Ids;
using Elvoro.Rendering.Media.Phosphor;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels.Choices;

public partial class MarkerChoice : ObservableObject, ICheckablePickerEntity
{
    /// <summary>
    /// Invoked on every IsChecked change; Sync hands the same callback to each row it creates.
    /// </summary>
    private readonly Action _onChanged;

    /// <summary>
    /// New rows start checked, so a newly reconciled marker is included until the user unchecks it.
    /// </summary>
    [ObservableProperty]
    private bool isChecked = true;

    public MarkerChoice(Marker marker, Action onChanged)
    {
        Marker = marker;
        _onChanged = onChanged;
    }

    public Marker Marker { get; private set; }
    public string Display => Marker.Name;

    string IPickerEntity.Name => Marker.Name;
    string IPickerEntity.TypeName => "Markers";
    /// <summary>The marker's icon asset as resolved by the marker icon ladder.</summary>
    ImageAsset? IPickerEntity.IconAsset => MarkerIconLadder.Asset(Marker);
    string? IPickerEntity.IconGlyph => MarkerIconLadder.Glyph(Marker);
    PhosphorWeight IPickerEntity.IconWeight => MarkerIconLadder.Weight(Marker);
    string? IPickerEntity.IconColorHex => MarkerIconLadder.EffectiveColorHex(Marker);

    /// <summary>
    /// Replaces the marker in place so IsChecked survives a sync. Each picker property is computed
    /// from Marker, so each needs its own change notification to refresh bindings. Returns the same
    /// instance.
    /// </summary>
    internal MarkerChoice SyncMarker(Marker marker)
    {
        Marker = marker;
        OnPropertyChanged(nameof(Display));
        OnPropertyChanged(nameof(IPickerEntity.Name));
        OnPropertyChanged(nameof(IPickerEntity.IconAsset));
        OnPropertyChanged(nameof(IPickerEntity.IconGlyph));
        OnPropertyChanged(nameof(IPickerEntity.IconWeight));
        OnPropertyChanged(nameof(IPickerEntity.IconColorHex));
        return this;
    }

    /// <summary>
    /// The generated setter calls this only when the value actually differs, so assigning the
    /// current value does not fire the callback.
    /// </summary>
    partial void OnIsCheckedChanged(bool value) => _onChanged();
}

internal static class MarkerChoiceFactory
{
    internal static IReadOnlyList<Marker> Definitions(ProjectManager project)
    {
        ArgumentNullException.ThrowIfNull(project);
        return Definitions(project.LibraryManager, new LibraryDefinitionResolver(project.LibraryManager, project.LibraryRecycleBin));
    }

    /// <summary>
    /// Registry markers come first, then markers referenced by any scene. Scene ids are
    /// deduplicated, ids the resolver cannot find are dropped, and DistinctBy keeps the first
    /// marker per id. So a marker in both the registry and a scene appears once, as the registry
    /// instance.
    /// </summary>
    internal static IReadOnlyList<Marker> Definitions(LibraryManager library, LibraryDefinitionResolver definitions)
    {
        ArgumentNullException.ThrowIfNull(library);
        ArgumentNullException.ThrowIfNull(definitions);
        // A marker exists → it must be pickable, even before any scene references it.
        return library.MarkerRegistry.Keys.Items
            .Concat(library.StoryScenePosition.GetAllOfType<Elvoro.AppDomain.Workspace.Items.Scenes.Data.SceneData>()
                .SelectMany(scene => scene.MarkerIds)
                .Distinct()
                .Select(definitions.FindMarker)
                .Where(marker => marker is not null)
                .Select(marker => marker!))
            .DistinctBy(marker => marker.Id)
            .ToList();
    }

    /// <summary>
    /// Returns null when the resolver finds no marker for the id.
    /// </summary>
    internal static Marker? Find(ProjectManager project, MarkerId markerId)
        => new LibraryDefinitionResolver(project.LibraryManager, project.LibraryRecycleBin).FindMarker(markerId);

    internal static void Sync(System.Collections.ObjectModel.ObservableCollection<MarkerChoice> choices, IEnumerable<Marker> markers, Action onChanged)
        => CollectionSync.ReconcileById(choices, markers.ToList(), marker => marker.Id, choice => choice.Marker.Id, marker => new MarkerChoice(marker, onChanged), (marker, choice) => choice.SyncMarker(marker));
}
