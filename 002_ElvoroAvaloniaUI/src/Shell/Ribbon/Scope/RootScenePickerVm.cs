/*
 * Holds a root scene's id, its title as Name and a selection flag for the scope picker. Selection
 * changes made through IsSelected run a parameterless callback, while Sync and SyncSelected update
 * the entry from outside.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;

namespace Elvoro.AvaloniaUI.Shell.Ribbon.Scope;

/// <summary>
/// Represents a root-scene entry in the scope picker.
/// </summary>
public sealed partial class RootScenePickerVm : ObservableObject
{
    private readonly Action _onChanged;

    public RootScenePickerVm(SceneData scene, Action onChanged)
    {
        // Null arguments fail at construction rather than later, when the title is read or the
        // callback runs.
        ArgumentNullException.ThrowIfNull(scene);
        ArgumentNullException.ThrowIfNull(onChanged);

        SceneId    = scene.Id.Value;
        _name = scene.Title;
        _onChanged = onChanged;
    }

    public Guid SceneId { get; }

    /// <summary>Syncs this entry's Name from the live scene's Title.</summary>
    public void Sync(SceneData scene) =>Name = scene.Title;

    /// <summary>
    /// Raises PropertyChanged for a real change but skips the onChanged callback, which only the
    /// generated IsSelected setter triggers.
    /// </summary>
    public void SyncSelected(bool value)
    {
        if (_isSelected == value) return;
        _isSelected = value;
        OnPropertyChanged(nameof(IsSelected));
    }

    [ObservableProperty] private string _name;

    [ObservableProperty] private bool _isSelected;
    partial void OnIsSelectedChanged(bool value) => _onChanged();
}
