using Elvoro.Core.Ids;

namespace Elvoro.AppDomain.Analysis.Inputs;

/// <summary>
/// A potency tag's signed value bound to a story element, with the scene and positional key it occurred at.
/// </summary>
/// <param name="SourceId">The shift the event belongs to, if any.</param>
/// <param name="SceneId">The parent scene.</param>
/// <param name="SceneIndex">Index of the scene in the analysed scene sequence.</param>
/// <param name="Position">Position within the source where the event lives.</param>
/// <param name="TagId">The potency tag id of the event.</param>
internal sealed record SignedValueAtTimeEvent(
    ShiftId? SourceId,
    SceneId SceneId,
    int SceneIndex,
    AnalysisMomentPosition Position,
    string Label,
    TagId TagId,
    TagId? TargetTagId,
    int Valence,
    int Magnitude)
{
    /// <summary>
    /// Signed weight of this event: valence times magnitude.
    /// </summary>
    public int SignedWeight => Valence * Magnitude;
}
