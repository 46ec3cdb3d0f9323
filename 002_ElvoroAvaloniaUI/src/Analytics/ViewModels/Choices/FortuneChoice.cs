using System.Collections.Generic;
using Elvoro.Core.Ids;
using Elvoro.VisualCore.Analytics.Arcs;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels.Choices;

/// <summary>
/// One entry for the Arc Walker root-beat (Fortune) selector.
/// <para>
/// <see cref="Beats"/> is a possibly multi-beat <em>reach band</em> on the <em>same</em>
/// motion axis (typically 1–2): the walker expands a fortune that family-splits into
/// several endpoint classes before walking, so a family-split fortune still reaches
/// each parent. A non-affordance choice (<c>ReRoll</c>, <c>Negation</c>) carries no
/// beat and leaves <see cref="Beats"/> empty. <see cref="TagId"/> is the Tone/Counter
/// tag of the first beat (<see cref="TagId.IsEmpty"/> for those same non-affordance rows)
/// — carried so the walker can fixate on the family's <see cref="TargetTagId"/> the
/// high-risk split routes toward.
/// </para>
/// </summary>
/// <param name="Display">The human-readable label shown on the chip.</param>
/// <param name="Beats">The reach band's beats, or empty for <c>ReRoll</c> / <c>Negation</c>.</param>
/// <param name="TagId">First beat's tag id, or <see cref="TagId.IsEmpty"/> for non-affordance rows.</param>
/// <param name="TargetTagId">
/// The fortune tag the walker aims at (<see cref="TagId.IsEmpty"/> when no high-risk
/// family-split route exists — the walk then just reaches every parent).
/// </param>
public sealed record FortuneChoice(
    string Display,
    IReadOnlyList<DevelopmentShift> Beats,
    TagId TagId = default,
    TagId TargetTagId = default);
