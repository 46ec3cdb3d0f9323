/*
 * Picker rows for analytics choices: a timeline with its label, a metric key, and a checkable tag.
 * MetricTagChoice keeps its checked state in the generated IsIncluded property and exposes it as
 * IsChecked. Each change raises an IsChecked notification and invokes the callback. SyncTag swaps
 * in a fresh tag and re-announces every derived picker property.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Workspace.Timelines;
using Elvoro.AvaloniaUI.Shared.Media;
using Elvoro.AvaloniaUI.Shared.Picker;
using Elvoro.Core.Ids;
using Elvoro.Rendering.Media.Phosphor;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels.Choices;

/// <summary>
/// A plain pairing of a timeline with its label; unlike the other rows it is not a picker entity.
/// </summary>
public sealed record TimelineChoice(TimelineView Timeline, string Display);

/// <summary>
/// Metric rows always show the gauge glyph, tinted by ColorHex when one is given.
/// </summary>
public sealed record AnalyticsMetricKeyChoice(MetricKeyId MetricKeyId, string Display, string? ColorHex) : IPickerEntity
{
    string IPickerEntity.Name => Display;
    string IPickerEntity.TypeName => "Metrics";
    string? IPickerEntity.IconGlyph => "gauge";
    string? IPickerEntity.IconColorHex => ColorHex;
}

public partial class MetricTagChoice : ObservableObject, ICheckablePickerEntity
{
    private readonly Action _onChanged;
    /// <summary>
    /// Starts from the constructor argument, but SyncTag overwrites it with the tag's name.
    /// </summary>
    private string _display;

    public MetricTagChoice(BaseTag tag, string display, Action onChanged)
    {
        Tag = tag;
        _display = display;
        _onChanged = onChanged;
    }

    public BaseTag Tag { get; private set; }
    public string Display => _display;

    string IPickerEntity.Name => Tag.Name;
    string IPickerEntity.TypeName => Tag.Type.Name;

    /// <summary>The owning type's category ladder reads as a group header.</summary>
    string? IPickerEntity.GroupIcon => TagIconLadder.Glyph(Tag.Type);
    PhosphorWeight IPickerEntity.GroupIconWeight => TagIconLadder.Weight(Tag.Type);
    string? IPickerEntity.GroupIconColorHex => Tag.Type.Color.BodyColor;
    /// <summary>The tag's icon asset (its own, else its type's).</summary>
    ImageAsset? IPickerEntity.IconAsset => Tag.Icon ?? Tag.Type.IconAsset;
    string? IPickerEntity.IconGlyph => TagIconLadder.Glyph(Tag);
    PhosphorWeight IPickerEntity.IconWeight => TagIconLadder.Weight(Tag);
    /// <summary>
    /// The color applies only when the tag has an authored glyph; otherwise null is returned.
    /// </summary>
    string? IPickerEntity.IconColorHex => TagIconLadder.HasAuthoredGlyph(Tag) ? TagIconLadder.ColorHex(Tag) : null;

    /// <summary>
    /// Alias of IsIncluded, so the checkable picker interface and IsIncluded share one state.
    /// </summary>
    public bool IsChecked
    {
        get => IsIncluded;
        set => IsIncluded = value;
    }

    /// <summary>
    /// Updates the row in place, keeping IsIncluded, and raises a notification for each property
    /// computed from Tag.
    /// </summary>
    internal MetricTagChoice SyncTag(BaseTag tag)
    {
        Tag = tag;
        _display = tag.Name;
        OnPropertyChanged(nameof(Display));
        OnPropertyChanged(nameof(IPickerEntity.Name));
        OnPropertyChanged(nameof(IPickerEntity.TypeName));
        OnPropertyChanged(nameof(IPickerEntity.GroupIcon));
        OnPropertyChanged(nameof(IPickerEntity.GroupIconWeight));
        OnPropertyChanged(nameof(IPickerEntity.GroupIconColorHex));
        OnPropertyChanged(nameof(IPickerEntity.IconAsset));
        OnPropertyChanged(nameof(IPickerEntity.IconGlyph));
        OnPropertyChanged(nameof(IPickerEntity.IconWeight));
        OnPropertyChanged(nameof(IPickerEntity.IconColorHex));
        return this;
    }

    /// <summary>
    /// Starts unchecked, whereas MarkerChoice rows start checked.
    /// </summary>
    [ObservableProperty]
    private bool isIncluded;

    /// <summary>
    /// Raises IsChecked so bindings on the alias refresh, then invokes the callback.
    /// </summary>
    partial void OnIsIncludedChanged(bool value)
    {
        OnPropertyChanged(nameof(IsChecked));
        _onChanged();
    }

}
