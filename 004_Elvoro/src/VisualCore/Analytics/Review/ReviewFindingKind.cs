/*
 * Enumerates Review finding kinds with explicit values starting at 1, so the default value 0
 * matches no named kind.
 */
namespace Elvoro.VisualCore.Analytics.Review;

/// <summary>The kind of a Review finding.</summary>
public enum ReviewFindingKind
{
    MetricGap = 1,
    DeathConflict = 2,
    MissingPov = 3,
    PovNotPresent = 4,
    UnpaidPlant = 5,
    PayoffWithoutPlant = 6,
    ThreadRouteResolution = 7,
    ThreadPlantPayoffExclusive = 8,
    DraftStatusMismatch = 9,
    /// <summary>
    /// The explicit values skip 10 and 11, so a member's number does not follow from its position.
    /// </summary>
    ImportantTagGap = 12,
    ForcedChoicePath = 13,
    EmptyChoicePath = 14,
    UnusedDefinition = 15,
    ChoiceBypass = 16,
    ConnectorWithoutReason = 17,
}
