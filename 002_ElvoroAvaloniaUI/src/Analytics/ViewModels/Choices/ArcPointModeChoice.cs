using Elvoro.VisualCore.Analytics.Arcs;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels.Choices;

/// <summary>
/// One entry for the Arc point mode selector
/// (<see cref="ArcPointMode.Origins"/> shows origin points / mid-arc targets,
/// <see cref="ArcPointMode.Climax"/> shows high-motion climax points).
/// Built per role so the bindable view-model (<c>SelectionValue</c>) is typed
/// rather than exposing the enum itself.
/// </summary>
/// <param name="Mode">The semantic mode this choice represents.</param>
/// <param name="Display">The human-readable label shown on the chip.</param>
public sealed record ArcPointModeChoice(ArcPointMode Mode, string Display);
