using System.Collections.Immutable;

namespace Elvoro.VisualCore.Analytics.Arcs;

/// <summary>
/// One recorded development beat: the scene that produced it and the shift applied there. Kept so the
/// UI can show the development log and reconstruct the curve and relationship series without
/// re-deriving anything.
/// </summary>
public sealed record DevelopmentShift(
    int SceneIndex,
    string SceneTitle,
    string BeatTitle,
    int Valence,
    int Magnitude,
    AnalyticsTagFacts Target,
    ImmutableArray<Guid> SourceIds)
{
    /// <summary>Signed weighting of the shift: valence times magnitude.</summary>
    public int Weight => Valence * Magnitude;
}

/// <summary>
/// A point of a tag's development curve: its cumulative value from its start after the scene
/// at <see cref="SceneIndex"/>.
/// </summary>
public sealed record FortunePoint(int SceneIndex, string SceneTitle, int Cumulative);

/// <summary>
/// A tag's development fortune: its start value, its curve across the scenes, and the log of
/// the development beats that produced it.
/// </summary>
public sealed record TagFortune(
    AnalyticsTagFacts Tag,
    int StartValue,
    ImmutableArray<FortunePoint> Curve,
    ImmutableArray<DevelopmentShift> Log);

/// <summary>
/// One character's line within a charted relationship: their own cumulative value from their own
/// start, and only the development beats that touch the pair.
/// </summary>
public sealed record RelationshipSeries(
    AnalyticsTagFacts From,
    AnalyticsTagFacts To,
    int StartValue,
    ImmutableArray<DevelopmentShift> Beats);

/// <summary>A reference from an analytics surface back to the thing it derives from.</summary>
public sealed record AnalyticsSourceReference(AnalyticsSourceKind Kind, Guid SourceId);
