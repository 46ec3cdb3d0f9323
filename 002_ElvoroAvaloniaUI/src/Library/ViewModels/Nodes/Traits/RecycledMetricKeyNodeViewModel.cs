/*
 * Shows a deleted metric key as a read-only, draggable row that keeps an optional placement
 * receipt. Because it has no folder icon source, its glyph falls back to "gauge".
 */
using Elvoro.AppDomain.Metrics;
using Elvoro.AppDomain.Project;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Traits;

/// <summary>
/// A recycled metric-key row, displayed read-only.
/// </summary>
public sealed class RecycledMetricKeyNodeViewModel : RecycledNodeViewModel
{
    public RecycledMetricKeyNodeViewModel(MetricKey key, RecycledPlacementReceipt? receipt = null) : base(key.Id.Value, key.Name, key.ColorHex)
    {
        Key = key;
        Receipt = receipt;
    }

    public MetricKey Key { get; }

    public RecycledPlacementReceipt? Receipt { get; }
}
