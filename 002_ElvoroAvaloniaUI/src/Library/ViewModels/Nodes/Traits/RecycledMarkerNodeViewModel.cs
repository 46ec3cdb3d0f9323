/*
 * Shows a deleted marker as a read-only, draggable row that keeps an optional placement receipt.
 * It sends every icon property through MarkerIconLadder, so its glyph, weight, colour and icon
 * asset match the live marker row's.
 */
using Elvoro.AppDomain.Beats;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Project;
using Elvoro.AvaloniaUI.Shared.Media;
using Elvoro.AvaloniaUI.Shared.Media.Phosphor;
using Elvoro.Rendering.Media.Phosphor;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Traits;

/// <summary>
/// A recycled marker row, displayed read-only.
/// </summary>
public sealed class RecycledMarkerNodeViewModel : RecycledNodeViewModel
{
    public RecycledMarkerNodeViewModel(Marker key, RecycledPlacementReceipt? receipt = null) : base(key.Id.Value, key.Name, key.ColorHex)
    {
        Key = key;
        Receipt = receipt;
    }

    /// <summary>
    /// Declared nullable, but the constructor reads key before storing it, so Key is always set
    /// once the object exists. The ! uses below rely on that.
    /// </summary>
    public Marker? Key { get; }

    public RecycledPlacementReceipt? Receipt { get; }

    public override bool HasAuthoredIcon => MarkerIconLadder.HasAuthoredIcon(Key!);

    public override string Icon => MarkerIconLadder.Glyph(Key!);

    public override PhosphorWeight IconWeight => MarkerIconLadder.Weight(Key!);

    public override string AuthoredIconColorHex => MarkerIconLadder.EffectiveColorHex(Key!);

    internal override Guid? AuthoredIconAssetId => Key!.IconAsset?.Id.Value;
}
