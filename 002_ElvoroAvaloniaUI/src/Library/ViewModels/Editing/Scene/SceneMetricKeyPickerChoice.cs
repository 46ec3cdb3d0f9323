/*
 * Shows a metric key as a picker entry under a Metrics label with a gauge glyph.
 */
using Elvoro.AvaloniaUI.Shared.Picker;
using Elvoro.Core.Ids;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Editing.Scene;

public sealed record SceneMetricKeyPickerChoice(MetricKeyId Id, string Name, string ColorHex)
    : IPickerEntity
{
    public string TypeName => "Metrics";
    public string Display => Name;
    string IPickerEntity.IconGlyph => "gauge";
    /// <summary>
    /// The key's ColorHex is reused as the icon colour.
    /// </summary>
    string IPickerEntity.IconColorHex => ColorHex;
}
