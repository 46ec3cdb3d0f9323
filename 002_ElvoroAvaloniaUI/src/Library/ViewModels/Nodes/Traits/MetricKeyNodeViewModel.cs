/*
 * Shows a metric key as a draggable tree row whose colour tints its icon instead of a swatch.
 */
using Elvoro.AppDomain.Metrics;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Traits;

public sealed class MetricKeyNodeViewModel : LibraryNodeViewModel
{
    /// <summary>
    /// The key must not be null: its Id, Name and ColorHex are read before it is stored.
    /// </summary>
    public MetricKeyNodeViewModel(MetricKey key)
        : base(key.Id.Value, key.Name, key.ColorHex)
    {
        Key = key;
    }

    public MetricKey Key { get; }

    /// <inheritdoc />
    public override bool IsDragSource => true;

    /// <inheritdoc />
    public override bool HasColorSwatch => false;

    /// <inheritdoc />
    public override bool UseColorIcon => true;
}
