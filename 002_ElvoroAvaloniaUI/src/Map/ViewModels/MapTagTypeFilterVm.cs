using System;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AvaloniaUI.Shared.Media;
using Elvoro.AvaloniaUI.Shared.Picker;
using Elvoro.Core.Ids;
using Elvoro.Rendering.Media.Phosphor;

namespace Elvoro.AvaloniaUI.Map.ViewModels;

/// <summary>
/// One tag type's row in the Tag filters disclosure — a per-type visibility
/// toggle. <see cref="IsChecked"/> reads and writes
/// <see cref="IsVisible"/>; the write path is the partial hook, so a set
/// from anywhere still restyles.
/// </summary>
public partial class MapTagTypeFilterVm : ObservableObject, ICheckablePickerEntity
{
    /// <summary>
    /// Called after every visibility change, including a set to the same value only if the toolkit
    /// reports a change, so the owner reapplies filters once per real flip.
    /// </summary>
    private readonly Action _onChanged;

    /// <summary>The backing <see cref="IsVisible"/> property's store.</summary>
    [ObservableProperty]
    private bool _isVisible = true;

    /// <param name="type">The tag type this row toggles.</param>
    /// <param name="onChanged">The owner's re-apply pass.</param>
    public MapTagTypeFilterVm(TagType type, Action onChanged) {
        // Neither argument is null-checked; a null callback surfaces only on the first toggle.
        Type = type;
        _onChanged = onChanged;
    }

    /// <summary>The tag type this row toggles.</summary>
    public TagType Type { get; }

    /// <summary>The tag type's own identity.</summary>
    public TagTypeId TypeId => Type.Id;

    /// <inheritdoc />
    public string Name => Type.Name;

    /// <inheritdoc />
    public string TypeName => "Tag types";

    /// <inheritdoc />
    public string Display => Name;

    /// <inheritdoc />
    public ImageAsset? IconAsset => Type.IconAsset;

    /// <inheritdoc />
    public string? IconGlyph => TagIconLadder.Glyph(Type);

    /// <inheritdoc />
    public PhosphorWeight IconWeight => TagIconLadder.Weight(Type);

    /// <inheritdoc />
    public string? IconColorHex => Type.Color.BodyColor;

    /// <inheritdoc />
    public bool IsChecked { get => IsVisible; set => IsVisible = value; }

    /// <summary>
    /// Runs for any write to IsVisible, whether through IsChecked or directly, so both paths raise
    /// the IsChecked notification and trigger the owner's pass.
    /// </summary>
    partial void OnIsVisibleChanged(bool value)
    {
        // IsChecked has no store of its own, so the picker's check mark refreshes only because of
        // this extra notification.
        OnPropertyChanged(nameof(IsChecked));
        _onChanged();
    }
}
