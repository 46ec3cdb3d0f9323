using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Elvoro.AvaloniaUI.Shell.QuickOpen;

/// <summary>
/// Mutable peer row for a single Quick Open kind filter. Owns its own <see cref="IsSelected"/>
/// flag with a back-reference to the picker, which uses it to keep the
/// "All" row's multi-select behaviour in sync.
/// </summary>
public sealed partial class QuickOpenFilterChoiceViewModel : ObservableObject
{
    private readonly Action _changed;

    public QuickOpenFilterChoiceViewModel(QuickOpenFilter filter, string label, bool selected, Action changed)
    {
        Filter = filter;
        Label = label;
        _isSelected = selected;
        _changed = changed;
    }

    public QuickOpenFilter Filter { get; }

    public string Label { get; }

    /// <summary>Sync the in-memory flag without firing the picker callback.</summary>
    public void SyncSelected(bool value)
    {
        if (_isSelected == value) return;
        _isSelected = value;
        OnPropertyChanged(nameof(IsSelected));
    }

    [ObservableProperty]
    private bool _isSelected;

    /// <summary>
    /// Fires only on changes through the IsSelected setter, meaning user toggles, never during
    /// construction or SyncSelected.
    /// </summary>
    partial void OnIsSelectedChanged(bool value) => _changed();
}
