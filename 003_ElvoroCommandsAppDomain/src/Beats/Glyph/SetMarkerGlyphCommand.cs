/*
 * Sets a marker's icon glyph, weight and color, and records what it replaces so undo can restore
 * it. Admission snapshots all four icon fields, including the image asset. HasWork compares that
 * snapshot with trimmed versions of the new values. Execute hands the raw new values to the
 * marker's SetIcon. Undo writes the snapshot back field by field. The registry is reached through
 * a resolver on every access, so the shadow copy can run the same steps against a deep clone of
 * the registry.
 */
using System;
using Elvoro.AppDomain.Beats;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;

namespace Elvoro.Commands.AppDomain.Beats.Glyph;

/// <summary>
/// Replaces a marker's icon text metadata. Blank glyph means no icon, in which case weight/color are
/// normalized to null.
/// </summary>
public class SetMarkerGlyphCommand : Command
{
    /// <summary>
    /// Called on every step instead of being cached, so the shadow command can substitute a cloned
    /// registry.
    /// </summary>
    Func<MarkerRegistry> _resolveRegistry;
    MarkerId _markerId;
    string? _newGlyph;
    string? _newWeight;
    string? _newColorHex;
    string? _originalGlyph;
    string? _originalWeight;
    string? _originalColorHex;
    [CreationOwned]
    ImageAsset? _originalAsset;

    public SetMarkerGlyphCommand(
        Func<MarkerRegistry> resolveRegistry,
        MarkerId markerId,
        string? newGlyph,
        string? newWeight,
        string? newColorHex)
    {
        _resolveRegistry = resolveRegistry;
        _markerId = markerId;
        _newGlyph = newGlyph;
        _newWeight = newWeight;
        _newColorHex = newColorHex;
    }

    public SetMarkerGlyphCommand(
        MarkerRegistry registry,
        Marker marker,
        string? newGlyph,
        string? newWeight,
        string? newColorHex)
        : this(() => registry, marker.Id, newGlyph, newWeight, newColorHex) { }

    public override string DisplayLabel => "Set marker icon";

    protected override void ValidateResolution()
    {
        base.ValidateResolution();
        // The lookup result is discarded; the marker is fetched only as a resolution check.
        _resolveRegistry().Keys.Get(_markerId.Value);
    }

    protected override void ValidateAdmission()
    {
        base.ValidateAdmission();
        // The snapshot is taken at admission, before execute runs, so it holds the pre-change
        // values that undo needs.
        var marker = _resolveRegistry().Keys.Get(_markerId.Value);
        _originalGlyph = marker.IconGlyph;
        _originalWeight = marker.IconWeight;
        _originalColorHex = marker.IconColorHex;
        _originalAsset = marker.IconAsset;
    }

    protected override bool HasWork()
    {
        // A blank or whitespace glyph becomes null, and then weight and color become null too. For
        // example, glyph "  " with weight "bold" gives null, null, null, and with no asset there
        // is no work when all originals are already null.
        var glyph = string.IsNullOrWhiteSpace(_newGlyph) ? null : _newGlyph.Trim();
        var weight = glyph is null || string.IsNullOrWhiteSpace(_newWeight) ? null : _newWeight.Trim();
        var color = glyph is null || string.IsNullOrWhiteSpace(_newColorHex) ? null : _newColorHex.Trim();
        // An existing image asset counts as work on its own, so this returns true whenever the
        // marker had an asset at admission.
        return !string.Equals(_originalGlyph, glyph, StringComparison.Ordinal) ||
               !string.Equals(_originalWeight, weight, StringComparison.Ordinal) ||
               !string.Equals(_originalColorHex, color, StringComparison.Ordinal) ||
               _originalAsset != null;
    }

    protected override void DoExecute() => _resolveRegistry().Keys.Get(_markerId.Value).SetIcon(_newGlyph, _newWeight, _newColorHex);

    /// <summary>
    /// Undo assigns the properties directly rather than calling SetIcon, so the exact originals
    /// come back, including the asset.
    /// </summary>
    protected override void DoUndo()
    {
        var marker = _resolveRegistry().Keys.Get(_markerId.Value);
        marker.IconGlyph = _originalGlyph;
        marker.IconWeight = _originalWeight;
        marker.IconColorHex = _originalColorHex;
        marker.IconAsset = _originalAsset;
    }

    protected override Command CreateShadowCommand()
    {
        // The deep clone keeps shadow execution off the live registry.
        var clone = _resolveRegistry().CloneDeep();
        return new SetMarkerGlyphCommand(() => clone, _markerId, _newGlyph, _newWeight, _newColorHex);
    }
}
