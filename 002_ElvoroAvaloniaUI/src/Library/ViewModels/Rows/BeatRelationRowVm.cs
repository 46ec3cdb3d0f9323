/*
 * Shows one from→to tag relation inside a shift: both tags' names, colours and icons, plus a
 * valence and magnitude pair whose icon comes from ShiftTier. The tag ids are fixed at
 * construction, and everything else is replaced through SyncFromDomain. Cycle advances the pair
 * locally and then reports it through the setShift callback. Remove only invokes the
 * removeRelation callback, so the owner performs the actual domain changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.Core.Ids;
using Elvoro.AvaloniaUI.SceneReading;
using Elvoro.VisualCore.Presentation;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Rows;

/// <summary>
/// One shift binding inside a Shift: the shift's phrase (from → to) with its
/// polarity/intensity.
/// </summary>
public partial class BeatRelationRowVm : ObservableObject, ISceneRelationReadPresentation
{
    /// <summary>
    /// Cycle calls this with the from tag, the to tag and the new valence and magnitude.
    /// </summary>
    private readonly Action<TagId, TagId?, int?, int> _setShift;
    private readonly Action _removeRelation;
    private readonly TagId _from;
    private readonly TagId _to;

    /// <summary>
    /// Name changes also re-notify Display, since it is built from both names.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Display))] private string _fromName;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Display))] private string _toName;
    [ObservableProperty] private string _fromColorHex;
    [ObservableProperty] private string _toColorHex;
    /// <summary>
    /// Valence and magnitude both feed ValenceIcon, so a change to either re-notifies it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ValenceIcon))] private int _valence;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ValenceIcon))] private int _magnitude;

    public BeatRelationRowVm(ShiftId beatId, TagId from, string fromName, string fromColorHex,
        TagId to, string toName, string toColorHex, int valence, int magnitude,
        Action<TagId, TagId?, int?, int> setShift, Action removeRelation,
        ImageAsset? fromIconImage = null, string? fromIconGlyph = null,
        Rendering.Media.Phosphor.PhosphorWeight fromIconWeight = Rendering.Media.Phosphor.PhosphorWeight.Duotone,
        ImageAsset? toIconImage = null, string? toIconGlyph = null,
        Rendering.Media.Phosphor.PhosphorWeight toIconWeight = Rendering.Media.Phosphor.PhosphorWeight.Duotone)
    {
        ShiftId = beatId;
        _from = from;
        _to = to;
        _valence = valence;
        // Magnitude is clamped to at least 1, so 0 or -2 become 1 and 3 stays 3; the fields are
        // set directly, so construction raises no notifications.
        _magnitude = Math.Max(1, magnitude);
        _setShift = setShift;
        _removeRelation = removeRelation;
        _fromName = fromName;
        _toName = toName;
        _fromColorHex = fromColorHex;
        FromIconImage = fromIconImage;
        FromIconGlyph = fromIconGlyph;
        FromIconWeight = fromIconWeight;
        _toColorHex = toColorHex;
        ToIconImage = toIconImage;
        ToIconGlyph = toIconGlyph;
        ToIconWeight = toIconWeight;
    }

    public ShiftId ShiftId { get; }
    public TagId FromTagId => _from;
    public TagId ToTagId => _to;
    Guid ISceneRelationReadPresentation.FromTagId => FromTagId.Value;
    Guid ISceneRelationReadPresentation.ToTagId => ToTagId.Value;

    /// <summary>
    /// These icon properties are plain auto-properties with no change notification, so an update
    /// that alters only icons raises no event for them.
    /// </summary>
    public ImageAsset? FromIconImage { get; private set; }
    public string? FromIconGlyph { get; private set; }
    public Rendering.Media.Phosphor.PhosphorWeight FromIconWeight { get; private set; }
    public ImageAsset? ToIconImage { get; private set; }
    public string? ToIconGlyph { get; private set; }
    public Rendering.Media.Phosphor.PhosphorWeight ToIconWeight { get; private set; }

    public string Display => $"{FromName} → {ToName}";

    public void SyncFromDomain(int valence, int magnitude,
        string fromName, string fromColorHex, ImageAsset? fromIconImage,
        string? fromIconGlyph, Rendering.Media.Phosphor.PhosphorWeight fromIconWeight,
        string toName, string toColorHex, ImageAsset? toIconImage,
        string? toIconGlyph, Rendering.Media.Phosphor.PhosphorWeight toIconWeight)
    {
        Valence = valence;
        // Uses the same clamp as the constructor, so a sync never leaves magnitude below 1.
        Magnitude = Math.Max(1, magnitude);
        FromName = fromName;
        ToName = toName;
        FromColorHex = fromColorHex;
        FromIconImage = fromIconImage;
        FromIconGlyph = fromIconGlyph;
        FromIconWeight = fromIconWeight;
        ToColorHex = toColorHex;
        ToIconImage = toIconImage;
        ToIconGlyph = toIconGlyph;
        ToIconWeight = toIconWeight;
    }

    [RelayCommand]
    private void Cycle()
    {
        // The next state is derived from the current pair, and the row's own properties are
        // updated before the callback runs.
        var (v, m) = ShiftTier.NextRelationState(Valence, Magnitude);
        Valence = v;
        Magnitude = m;
        _setShift(_from, _to, v, m);
    }

    [RelayCommand]
    private void Remove() => _removeRelation();

    /// <summary>
    /// Recomputed on every read from the current valence and magnitude.
    /// </summary>
    public string ValenceIcon => ShiftTier.Icon(Valence, Magnitude);
}
