using Elvoro.VisualCore.Analytics;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels.Choices;

/// <summary>
/// One entry for the Story Graph source selector.
/// <para>
/// <see cref="Layer"/> is the story layer / timestamp to show, or <c>null</c> for
/// "Build from Selected Branched-"Source Code"", which has no layer. In the
/// chips-not-bar view the popout list drives the Story Graph source directly
/// (the latch and rail/sidebar modes hide the source picker — see
/// <c>GraphSourceLatcherLatch</c> / <c>GraphSourceRailStrip</c>).
/// </para>
/// <para>
/// So there is no <c>SelectedSource</c> here: <c>AnalyticsScene</c> exposes the
/// underlying <c>StoryGraphSource</c> /
/// <c>IsNarrativeEntitySourceSelected</c> directly, and the row's <em>checked</em>
/// state is two-way-bound to those (mirroring how <c>VisibleLinksMode</c> docks the
/// links-weight indicator + rail rather than carrying a dead setting).
/// </para>
/// </summary>
/// <param name="Layer">
/// The layer to source GraphScene from, or <c>null</c> for the entity build.
/// </param>
/// <param name="Display">The human-readable label shown on the row.</param>
public sealed record GraphSourceChoice(AnalyticsInputLayer? Layer, string Display);
