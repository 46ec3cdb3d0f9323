using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AvaloniaUI.SceneReading;
using Elvoro.AvaloniaUI.Shared.Media;
using Elvoro.AvaloniaUI.Shared.Picker;
using Elvoro.Core.Ids;
using Elvoro.Rendering.Media.Phosphor;
using Elvoro.VisualCore.Presentation;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Rows;

/// <summary>
/// A single tag chip on a beat's attached-tags row. A tag carries an authored shift (Valence and a
/// Magnitude of at least 1) the chip cycles through, and a thread role picked from the chip's menu.
/// </summary>
public partial class BeatTagChipVm : ObservableObject, IPickerEntity, ISceneTagReadPresentation
{
    /// <summary>
    /// All four closures belong to the host. This chip only updates its own display state and then
    /// reports each change through them.
    /// </summary>
    private readonly BaseTag _tag;
    private readonly Action<TagId, int?, int> _setStateShift;
    private readonly Action<TagId, ThreadRole?> _setThreadRole;
    private readonly Action<TagId> _removeTag;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ValenceIcon))]
    [NotifyPropertyChangedFor("HasShift")]
    private int? _valence;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ValenceIcon))]
    private int _magnitude;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RoleIcon))]
    [NotifyPropertyChangedFor("HasRole")]
    private ThreadRole? _role;

    public BeatTagChipVm(
        BaseTag tag,
        int? currentValence,
        int currentMagnitude,
        ThreadRole? currentRole,
        Action<TagId, int?, int> setStateShift,
        Action<TagId, ThreadRole?> setThreadRole,
        Action<TagId> removeTag)
    {
        _tag = tag;
        _setStateShift = setStateShift;
        _setThreadRole = setThreadRole;
        _removeTag = removeTag;
        _valence = currentValence;
        // The backing fields are set directly, so building the chip raises no change notifications
        // and never calls the host. Magnitude is clamped to at least 1, so 0 or -3 becomes 1.
        _magnitude = Math.Max(1, currentMagnitude);
        _role = currentRole;
    }

    public TagId Id => _tag.Id;
    public Guid TagId => Id.Value;
    public string Name => _tag.Name;
    public string TypeName => _tag.Type.Name;
    public string ColorHex => _tag.Color.BodyColor;
    string ISceneTagReadPresentation.ColorHex => ColorHex;
    /// <summary>
    /// A tag is a thread only when its type id equals the default Thread type's id.
    /// </summary>
    public bool IsThread => _tag.Type.Id.Equals(Elvoro.AppDomain.Library.Tags.Defaults.DefaultTagTypes.Thread.Id);

    // IPickerEntity — surface the tag's icon and its display name so the shared picker can
    // present a Beat Tag. The picker doesn't know about shift/role; it just
    // chooses a tag and the caller decides what shift to apply.
    public string Display => _tag.Name;
    /// <summary>
    /// When the tag has no icon of its own, it falls back to its type's icon.
    /// </summary>
    public ImageAsset? IconImage => _tag.Icon ?? _tag.Type.IconAsset;
    public string IconGlyph => TagIconLadder.AuthoredGlyph(_tag);
    public PhosphorWeight IconWeight => TagIconLadder.Weight(_tag);
    ImageAsset? IPickerEntity.IconAsset => IconImage;
    string IPickerEntity.IconGlyph => IconGlyph;
    PhosphorWeight IPickerEntity.IconWeight => IconWeight;
    /// <summary>
    /// A colour is supplied only for an authored glyph. Otherwise null lets the picker apply its
    /// own colouring.
    /// </summary>
    string? IPickerEntity.IconColorHex
        => TagIconLadder.HasAuthoredGlyph(_tag) ? TagIconLadder.ColorHex(_tag) : null;

    // ISceneTagReadPresentation — the same tag identity and icon, read by scene surfaces.
    ImageAsset? ISceneTagReadPresentation.IconImage => IconImage;
    string ISceneTagReadPresentation.IconGlyph => IconGlyph;
    PhosphorWeight ISceneTagReadPresentation.IconWeight => IconWeight;

    // The shift-indicator glyph for the current valence and magnitude.
    public string ValenceIcon => ShiftTier.Icon(Valence, Magnitude);

    /// <summary>Whether a state shift is authored (a null valence means none).</summary>
    public bool HasShift => Valence is not null;

    /// <summary>Whether a thread role is authored (null means unset).</summary>
    public bool HasRole => Role is not null;

    /// <summary>The thread-role glyph — null (unset) reads as a dashed "not authored" circle.</summary>
    public string RoleIcon => Role switch
    {
        ThreadRole.Plant => "flag",
        ThreadRole.Reveal => "eye",
        ThreadRole.Misdirect => "eye-slash",
        ThreadRole.Payoff => "check-circle",
        _ => "circle-dashed",
    };

    /// <summary>Re-reads this chip from the beat's authored state after a host-side authoring change.</summary>
    public void SyncFromDomain(int? valence, int magnitude, ThreadRole? role)
    {
        // These go through the generated setters, so bindings refresh. No closure is called here,
        // so syncing never writes back to the host.
        Valence = valence;
        // This is the same floor of 1 the constructor applies.
        Magnitude = Math.Max(1, magnitude);
        Role = role;
        // Name, TypeName and Display read straight from the tag and nothing else raises them, so
        // they are refreshed here in case the tag was renamed.
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(TypeName));
        OnPropertyChanged(nameof(Display));
    }

    [RelayCommand]
    private void CycleShift()
    {
        // The chip takes the next state before the host is told, and the host gets exactly the
        // same pair.
        var (valence, magnitude) = ShiftTier.NextChipState(Valence, Magnitude);
        Valence = valence;
        Magnitude = magnitude;
        _setStateShift(Id, valence, magnitude);
    }

    [RelayCommand]
    private void SetRole(ThreadRole? newRole)
    {
        // The role is shown locally first, and null clears it.
        Role = newRole;
        _setThreadRole(Id, newRole);
    }

    [RelayCommand]
    private void Remove() => _removeTag(Id);
}
