/*
 * Turns each ReviewFindingKind into what the review screen shows: a short label, a severity, an
 * icon name, whether drill-in is offered, and a longer explanation. Each method is a separate pure
 * switch, so a new kind needs an arm in every one of them. A kind with no arm falls back to its
 * enum name as label, Informational severity, the "info" glyph, an empty explanation, and drill-in
 * offered.
 */
using System.Linq;

namespace Elvoro.VisualCore.Analytics.Review;

public static class ReviewFindingKindDisplay
{
 /// <summary>
 /// The default arm returns the enum member name, so a kind without an arm still gets a readable
 /// label instead of throwing.
 /// </summary>
 public static string Label(ReviewFindingKind kind) => kind switch
 {
  ReviewFindingKind.MetricGap => "Metric value missing",
  ReviewFindingKind.DeathConflict => "Repeated terminal outcome",
  ReviewFindingKind.MissingPov => "POV not assigned",
  ReviewFindingKind.PovNotPresent => "POV Character absent",
  ReviewFindingKind.UnpaidPlant => "Thread Plant without Payoff",
  ReviewFindingKind.PayoffWithoutPlant => "Thread Payoff without Plant",
  ReviewFindingKind.ThreadRouteResolution => "Thread resolves on some routes only",
  ReviewFindingKind.ThreadPlantPayoffExclusive => "Thread Plant and Payoff use different routes",
  ReviewFindingKind.DraftStatusMismatch => "Draft status differs from word count",
  ReviewFindingKind.ImportantTagGap => "Important Tag absent before terminal outcome",
  ReviewFindingKind.EmptyChoicePath => "Choice branch has no unique consequence",
  ReviewFindingKind.UnusedDefinition => "Unused definition",
  ReviewFindingKind.ChoiceBypass => "Choice can be bypassed",
  ReviewFindingKind.ConnectorWithoutReason => "Connector has no reason",
  ReviewFindingKind.ForcedChoicePath => "Choice reached from a single-route focus",
  _ => kind.ToString()
 };

 /// <summary>
 /// Only MetricGap and DeathConflict are Critical. The eight kinds listed next are Caution, and
 /// ConnectorWithoutReason is the only choice-graph kind among them. ImportantTagGap,
 /// EmptyChoicePath, UnusedDefinition, ChoiceBypass, ForcedChoicePath and any unlisted kind are
 /// Informational.
 /// </summary>
 public static ReviewSeverity Severity(ReviewFindingKind kind) => kind switch
 {
  ReviewFindingKind.MetricGap or ReviewFindingKind.DeathConflict => ReviewSeverity.Critical,
  ReviewFindingKind.MissingPov or ReviewFindingKind.PovNotPresent or ReviewFindingKind.UnpaidPlant or ReviewFindingKind.PayoffWithoutPlant
   or ReviewFindingKind.ThreadRouteResolution or ReviewFindingKind.ThreadPlantPayoffExclusive or ReviewFindingKind.DraftStatusMismatch
   or ReviewFindingKind.ConnectorWithoutReason => ReviewSeverity.Caution,
  _ => ReviewSeverity.Informational
 };

 /// <summary>
 /// Six kinds share "git-branch": the two thread-route kinds and the four choice and connector
 /// kinds. The icon alone therefore cannot tell them apart, and the label has to.
 /// </summary>
 public static string Glyph(ReviewFindingKind kind) => kind switch
 {
  ReviewFindingKind.MetricGap => "chart-line",
  ReviewFindingKind.DeathConflict => "skull",
  ReviewFindingKind.MissingPov => "eye",
  ReviewFindingKind.PovNotPresent => "eye-slash",
  ReviewFindingKind.UnpaidPlant => "flag",
  ReviewFindingKind.PayoffWithoutPlant => "question",
  ReviewFindingKind.ThreadRouteResolution or ReviewFindingKind.ThreadPlantPayoffExclusive => "git-branch",
  ReviewFindingKind.DraftStatusMismatch => "pencil",
  ReviewFindingKind.ImportantTagGap => "dots-three",
  ReviewFindingKind.ForcedChoicePath or ReviewFindingKind.EmptyChoicePath or ReviewFindingKind.ChoiceBypass or ReviewFindingKind.ConnectorWithoutReason => "git-branch",
  ReviewFindingKind.UnusedDefinition => "package",
  _ => "info"
 };

 /// <summary>
 /// Returns false only for the three listed kinds; every other kind, including any unlisted one,
 /// offers drill-in. UnusedDefinition findings, as built by UnusedDefinitionCalculator, carry scene
 /// index -1 and no affected scenes, so there is no scene to drill into.
 /// </summary>
 public static bool OffersDrillIn(ReviewFindingKind kind) => kind is not (
  ReviewFindingKind.ThreadRouteResolution or ReviewFindingKind.ThreadPlantPayoffExclusive or ReviewFindingKind.UnusedDefinition);

 /// <summary>
 /// Unlike Label, the fallback here is an empty string rather than the enum name.
 /// </summary>
 public static string Explanation(ReviewFindingKind kind) => kind switch
 {
  ReviewFindingKind.MetricGap => "An expected-complete Metric has no value in one or more scenes.",
  ReviewFindingKind.DeathConflict => "A Character has terminal outcomes on the same route more than once.",
  ReviewFindingKind.MissingPov => "A project with POV tracking has a scene without an assigned POV.",
  ReviewFindingKind.PovNotPresent => "The assigned POV Character is not present in the scene's events.",
  ReviewFindingKind.UnpaidPlant => "A Thread Plant has no later Payoff on the route.",
  ReviewFindingKind.PayoffWithoutPlant => "A Thread Payoff has no earlier Plant on the route.",
  ReviewFindingKind.ThreadRouteResolution => "A Thread resolves on one saved route and remains open on another.",
  ReviewFindingKind.ThreadPlantPayoffExclusive => "No saved route contains both the Thread Plant and its Payoff.",
  ReviewFindingKind.DraftStatusMismatch => "A scene's draft status does not match its word count.",
  ReviewFindingKind.ImportantTagGap => "An Important Tag is absent for 8+ consecutive scenes before a terminal outcome.",
  ReviewFindingKind.EmptyChoicePath => "A Choice branch reaches the rejoin without adding a unique scene or connector consequence. For example, a branch from Choice A to Focus B adds nothing before it rejoins the other branch.",
  ReviewFindingKind.UnusedDefinition => "A created definition has no story reference.",
  ReviewFindingKind.ChoiceBypass => "A route reaches the Choice's rejoin without passing through the Choice. For example, a Character focus can connect Choice A to Focus B without a choice being made.",
  ReviewFindingKind.ConnectorWithoutReason => "A connector between two focuses has no reason text.",
  ReviewFindingKind.ForcedChoicePath => "A Choice focus is reached from a focus with only one outgoing route. For example, Focus A leads to Choice B and has no other route.",
  _ => string.Empty
 };
}
