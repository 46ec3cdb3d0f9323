/*
 * Sets or clears a marker's icon image asset and keeps a full icon snapshot for undo. Every
 * constructor ends in the primary one, which takes a marker resolver by id and an image resolver
 * by asset id. Target and NewAsset re-resolve on each access and throw a validation exception when
 * the marker or a requested asset is gone. Resolution checks both, admission snapshots the glyph,
 * weight, color and asset, and undo restores all four.
 */
using System;
using System.Linq;
using Elvoro.Core.CommandCore;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Beats;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Beats.Glyph;

/// <summary>
/// Replaces a marker's icon image asset. A null asset id clears the asset.
/// </summary>
public class SetMarkerIconAssetCommand : Command
{
    Func<MarkerId, Marker?> _resolveMarker;
    MarkerId _markerId;
    AssetId? _newAssetId;
    Func<AssetId, ImageAsset?> _resolveImage;
    string? _originalGlyph;
    string? _originalWeight;
    string? _originalColorHex;
    [CreationOwned]
    ImageAsset? _originalAsset;

    public SetMarkerIconAssetCommand(
        Func<MarkerId, Marker?> resolveMarker,
        MarkerId markerId,
        AssetId? newAssetId,
        Func<AssetId, ImageAsset?> resolveImage)
    {
        _resolveMarker = resolveMarker;
        _markerId = markerId;
        _newAssetId = newAssetId;
        _resolveImage = resolveImage;
    }

    public static SetMarkerIconAssetCommand ForResolvedMarker(
        Func<MarkerId, Marker?> resolveMarker,
        MarkerId markerId,
        AssetId? newAssetId,
        Func<AssetId, ImageAsset?> resolveImage)
        => new SetMarkerIconAssetCommand(resolveMarker, markerId, newAssetId, resolveImage);

    /// <summary>
    /// Wraps the registry in a resolver that scans Keys.Items for a matching id and returns null
    /// when there is none. Target turns that null into its validation exception.
    /// </summary>
    public SetMarkerIconAssetCommand(
        Func<MarkerRegistry> resolveRegistry,
        MarkerId markerId,
        AssetId? newAssetId,
        Func<AssetId, ImageAsset?> resolveImage)
        : this(
            id => resolveRegistry().Keys.Items.FirstOrDefault(marker => marker.Id == id),
            markerId,
            newAssetId,
            resolveImage) { }

    public SetMarkerIconAssetCommand(
        MarkerRegistry registry,
        Marker marker,
        AssetId? newAssetId,
        Func<AssetId, ImageAsset?> resolveImage)
        : this(() => registry, marker.Id, newAssetId, resolveImage) { }

    public override string DisplayLabel => "Set marker icon";

    Marker Target => _resolveMarker(_markerId) ??
        throw new HighLevelValidateException("The marker no longer exists.");

    /// <summary>
    /// A null asset id means clear, so it gives null without calling the image resolver. A non-null
    /// id that resolves to nothing throws.
    /// </summary>
    ImageAsset? NewAsset => _newAssetId is { } id
        ? _resolveImage(id) ?? throw new HighLevelValidateException(
            "The icon asset no longer exists.")
        : null;

    protected override void ValidateResolution()
    {
        base.ValidateResolution();
        // Both properties are read only for their throwing checks. The values are discarded.
        _ = Target;
        _ = NewAsset;
    }

    protected override void ValidateAdmission()
    {
        base.ValidateAdmission();
        var marker = Target;
        _originalGlyph = marker.IconGlyph;
        _originalWeight = marker.IconWeight;
        _originalColorHex = marker.IconColorHex;
        _originalAsset = marker.IconAsset;
    }

    /// <summary>
    /// The comparison is by asset id. With no original asset and a null new id, both sides are
    /// null, so there is no work. With an original asset whose id is X and a new id of X, there is
    /// also no work.
    /// </summary>
    protected override bool HasWork() => !Nullable.Equals(_originalAsset?.Id, _newAssetId);

    protected override void DoExecute() => Target.SetIconAsset(NewAsset);

    protected override void DoUndo()
    {
        var marker = Target;
        marker.IconGlyph = _originalGlyph;
        marker.IconWeight = _originalWeight;
        marker.IconColorHex = _originalColorHex;
        marker.IconAsset = _originalAsset;
    }

    protected override Command CreateShadowCommand()
    {
        // Only the target marker is cloned, shallowly. The shadow resolver returns the clone for
        // its own id and null for any other id, while image lookups still go through the live
        // resolver.
        var clone = Target.CloneShallow();
        return new SetMarkerIconAssetCommand(
            id => id == clone.Id ? clone : null, _markerId, _newAssetId, _resolveImage);
    }
}
