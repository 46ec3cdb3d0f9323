using System;
using CommunityToolkit.Mvvm.ComponentModel;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.Rendering.Media.Phosphor;
using Elvoro.AvaloniaUI.Shared;
using Elvoro.AvaloniaUI.Shared.Media;
using Elvoro.AvaloniaUI.Shared.Picker;
using Elvoro.Core.Ids;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Rows;

/// <summary>
/// The picker entity the Beat editor hands to the shared full-page picker — a Library tag plus whether
/// this beat is already tagged with it. Ticking the check tags the beat; unticking it removes the tag.
/// </summary>
public partial class BeatTagPickerChoice : ObservableObject, ICheckablePickerEntity
{
    /// <summary>
    /// The guard sits between the checkbox and the add/remove callbacks. True maps to onAdd(Tag)
    /// and false maps to onRemove(Tag.Id).
    /// </summary>
    private readonly GuardedSelection<bool> _onBeatSelection;

    public BeatTagPickerChoice(BaseTag tag, bool isOnBeat,
        Action<BaseTag> onAdd, Action<TagId> onRemove)
    {
        Tag = tag;
        // Writing the backing field skips OnIsCheckedChanged, so building a choice never adds or
        // removes a tag. The guard also starts at the same value.
        _isChecked = isOnBeat;
        _onBeatSelection = new GuardedSelection<bool>(
            isOnBeat,
            value =>
            {
                if (value)
                    onAdd(Tag);
                else
                    onRemove(Tag.Id);
            });
    }

    public BaseTag Tag { get; }

    // IPickerEntity — surfaced into the shared picker's chip + row templates. The group icon shows
    // the tag's type in the type's colour; the icon shows the tag itself in the tag's own colour.
    string IPickerEntity.Name => Tag.Name;
    string IPickerEntity.TypeName => Tag.Type.Name;
    string IPickerEntity.GroupIcon => TagIconLadder.Glyph(Tag.Type);
    PhosphorWeight IPickerEntity.GroupIconWeight => TagIconLadder.Weight(Tag.Type);
    string IPickerEntity.GroupIconColorHex => Tag.Type.Color.BodyColor;
    string IPickerEntity.Display => Tag.Name;
    ImageAsset? IPickerEntity.IconAsset => Tag.Icon ?? Tag.Type.IconAsset;
    string IPickerEntity.IconGlyph => TagIconLadder.Glyph(Tag);
    PhosphorWeight IPickerEntity.IconWeight => TagIconLadder.Weight(Tag);
    string? IPickerEntity.IconColorHex
        => TagIconLadder.HasAuthoredGlyph(Tag) ? TagIconLadder.ColorHex(Tag) : null;

    /// <summary>
    /// Re-reads this choice's checked state from its owner's domain (beat writes stage a fresh
    /// payload, so on-beat membership lives outside this view model's own storage).
    /// </summary>
    public void SyncChecked(bool isOnBeat)
    {
        // The guard is brought up to date before the field changes. The field is written directly
        // so OnIsCheckedChanged does not run, and the manual notification refreshes the check
        // without re-adding or removing the tag.
        _onBeatSelection.SyncFromDomain(isOnBeat);
        _isChecked = isOnBeat;
        OnPropertyChanged(nameof(IsChecked));
    }

    [ObservableProperty]
    private bool _isChecked;

    /// <summary>
    /// This runs only when the generated setter sees a different value. Every user tick goes
    /// through the guard rather than straight to the callbacks.
    /// </summary>
    partial void OnIsCheckedChanged(bool value)
        => _onBeatSelection.OnValueChanged(value);
}
