using Elvoro.VisualCore.Analytics.Graph;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels.Choices;

/// <summary>
/// One entry for the Story Graph links-mode selector
/// (<see cref="AnalyticsLinksMode.Off"/> / <see cref="AnalyticsLinksMode.Lite"/> /
/// <see cref="AnalyticsLinksMode.Full"/>). Built per role so the bindable
/// view-model (<c>SelectionValue</c>) is typed rather than exposing the enum
/// itself — XAML can't resolve <c>Elvoro.VisualCore.Analytics.Graph.AnalyticsLinksMode</c>.
/// </summary>
/// <param name="Mode">The semantic mode this choice represents.</param>
/// <param name="Display">The human-readable label shown on the chip.</param>
public sealed record GraphModeChoice(AnalyticsLinksMode Mode, string Display);
