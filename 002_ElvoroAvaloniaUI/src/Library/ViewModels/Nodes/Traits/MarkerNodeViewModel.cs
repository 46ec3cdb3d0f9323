using Elvoro.AppDomain.Beats;
using Elvoro.AvaloniaUI.Shared.Media;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Traits;

/// <summary>
/// A marker (temporal point) row. Color is just a tag, so the semantic colour swatch is suppressed.
/// </summary>
public sealed class MarkerNodeViewModel : LibraryNodeViewModel
{
    /// <summary>
    /// The marker's colour is passed as the row colour but shown only through the colour icon,
    /// since the swatch is hidden.
    /// </summary>
    public MarkerNodeViewModel(Marker key)
        : base(key.Id.Value, key.Name, key.ColorHex)
    {
        Key = key;
    }

    public Marker Key { get; }

    /// <inheritdoc />
    public override bool IsDragSource => true;

    /// <inheritdoc />
    public override bool HasColorSwatch => false;

    /// <inheritdoc />
    public override bool UseColorIcon => true;

    /// <inheritdoc />
    public override bool HasAuthoredIcon => MarkerIconLadder.HasAuthoredIcon(Key!);

    /// <inheritdoc />
    public override string Icon => MarkerIconLadder.Glyph(Key!);

    /// <inheritdoc />
    public override Elvoro.Rendering.Media.Phosphor.PhosphorWeight IconWeight =>
        MarkerIconLadder.Weight(Key!);

    /// <inheritdoc />
    public override string AuthoredIconColorHex => MarkerIconLadder.EffectiveColorHex(Key!);

    /// <inheritdoc />
    internal override Guid? AuthoredIconAssetId => Key!.IconAsset?.Id.Value;
}
