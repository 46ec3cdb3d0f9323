using System;
using System.Collections.ObjectModel;

using Elvoro.Core.Support.BaseClasses;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels.Choices;

/// <summary>
/// One row of a tag-type filter model: the "All types" placeholder (Type == null) or a concrete tag type.
/// </summary>
public sealed class TagTypeChoice(AppDomain.Library.Tags.TagType type, string emptyDisplay) : CommunityToolkit.Mvvm.ComponentModel.ObservableObject, Shared.Picker.IPickerEntity
{
    private readonly string _emptyDisplay = emptyDisplay;

    /// <summary>
    /// The setter is private so only SyncType can retarget a row. A null type marks the "All types"
    /// placeholder.
    /// </summary>
    public AppDomain.Library.Tags.TagType? Type { get; private set; } = type;

    public string Display => Type?.Name ?? _emptyDisplay;

    // IPickerEntity
    public string Name => Display;
    public string TypeName => "Tag types";
    public AppDomain.GlobalSupport.Structures.ImageAsset? IconAsset => Type?.IconAsset;
    /// <summary>
    /// A glyph is offered only when there is a type with no image asset. The placeholder gets no
    /// glyph but still uses Bold weight.
    /// </summary>
    public string? IconGlyph => IconAsset is null && Type is not null ? Shared.Media.TagIconLadder.Glyph(Type) : null;
    public Rendering.Media.Phosphor.PhosphorWeight IconWeight => Type is not null
        ? Shared.Media.TagIconLadder.Weight(Type)
        : Rendering.Media.Phosphor.PhosphorWeight.Bold;
    public string? IconColorHex => Type?.Color.BodyColor;

    /// <summary>
    /// Refreshes this row in place for a new tag-type value while preserving its identity. Keeping
    /// the row alive lets an open picker or filter model reflect a renamed type without rebuilding.
    /// </summary>
    internal TagTypeChoice SyncType(AppDomain.Library.Tags.TagType type)
    {
        // Each derived picker property is re-raised by hand because Type itself doesn't notify,
        // and bindings read these properties rather than Type.
        Type = type;
        OnPropertyChanged(nameof(Display));
        OnPropertyChanged(nameof(IconAsset));
        OnPropertyChanged(nameof(IconGlyph));
        OnPropertyChanged(nameof(IconWeight));
        OnPropertyChanged(nameof(IconColorHex));
        return this;
    }
}

/// <summary>
/// Reconciles the tag-type filter choices by stable tag-type id instead of Clear+Add.
/// </summary>
internal static class TagTypeChoiceFactory
{
    /// <summary>
    /// Reconciles <paramref name="choices"/> with "All types" followed by the projected tag types:
    /// existing types keep their row instance (and open picker/filter identity); renames update in
    /// place.
    /// </summary>
    internal static void Sync(
        ObservableCollection<TagTypeChoice> choices,
        System.Collections.Generic.IReadOnlyList<AppDomain.Library.Tags.TagType> types)
    {
        // Slot 0 stays null and becomes "All types", so the placeholder is always first and the
        // types follow in the given order.
        var desired = new AppDomain.Library.Tags.TagType?[types.Count + 1];
        for (var i = 0; i < types.Count; i++)
            desired[i + 1] = types[i];
        Elvoro.AvaloniaUI.Mvvm.CollectionSync.ReconcileById(
            choices,
            desired,
            type => type is null ? Guid.Empty : type.Id.Value,
            choice => choice.Type is null ? Guid.Empty : choice.Type.Id.Value,
            type => new TagTypeChoice(type!, "All types"),
            (type, choice) => choice.SyncType(type!));
    }
}
