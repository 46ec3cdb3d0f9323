using System.Collections.Immutable;
using System.Text.Json;
using Elvoro.Core;

namespace Elvoro.AppDomain.BetaReading;

/// <summary>
/// Scene feedback distilled from imported reader scores, comments, and marks —
/// the per-metric averages plus every reader's words for one scene.
/// </summary>
public sealed record SceneFeedbackDigest(
    IReadOnlyList<SceneFeedbackMetricReading> Metrics,
    IReadOnlyList<SceneFeedbackComment> Comments,
    IReadOnlyList<SceneFeedbackMark> Marks,
    int ReaderCount)
{
    /// <summary>The digest of a scene nobody has read an imported word about.</summary>
    public static readonly SceneFeedbackDigest Empty = new(
        Array.Empty<SceneFeedbackMetricReading>(),
        Array.Empty<SceneFeedbackComment>(),
        Array.Empty<SceneFeedbackMark>(),
        0);

    /// <summary>True when no reader left anything for this scene.</summary>
    public bool IsEmpty => Metrics.Count == 0 && Comments.Count == 0 && Marks.Count == 0;

    /// <summary>How many comments and written notes there are — the number that invites argument.</summary>
    public int NoteCount => Comments.Count + Marks.Count(mark => !mark.IsReactionOnly);

    /// <summary>How many marks carry a reaction.</summary>
    public int ReactionCount => Marks.Count(mark => mark.Reaction.IsStamped());

    /// <summary>How many notes the author has not yet decided how to treat.</summary>
    public int UnresolvedCount => Comments.Count(comment => comment.Disposition.IsUnresolved())
        + Marks.Count(mark => mark.Disposition.IsUnresolved());

    /// <summary>True when any import on file left anything for a story.</summary>
    /// <remarks>
    /// Whole-story and completeness checks need the pile left for other scenes,
    /// which the digest — built for one scene — has already filtered away.
    /// </remarks>
    public static bool HasFeedbackForStory(BetaFeedbackManager feedback, Guid workspaceId)
    {
        // Looks only at entries, so a story whose imports left nothing but passage notes reports
        // false here.
        ArgumentNullException.ThrowIfNull(feedback);
        return feedback.Entries.Any(entry => entry.WorkspaceId == workspaceId);
    }

    /// <summary>
    /// Gathers <paramref name="sceneId"/>'s feedback from every imported round
    /// on file: the average score per metric, each comment, and each
    /// note's exact passage.
    /// </summary>
    public static SceneFeedbackDigest Build(BetaFeedbackManager feedback, Metrics.MetricRegistry metrics, Guid sceneId)
    {
        ArgumentNullException.ThrowIfNull(feedback);
        ArgumentNullException.ThrowIfNull(metrics);
        Dictionary<Guid, string> roundNames = RoundNames(feedback);

        // An entry with no metric scores still counts as that reader having been heard from.
        List<BetaFeedbackEntry> sceneEntries = feedback.EntriesForTarget(sceneId)
            .Where(entry => entry.TargetKind == BetaFeedbackTargetKind.Scene)
            .ToList();

        // Whitespace-only comments are dropped, which is why the null-forgiving access on Comment
        // below is sound.
        List<SceneFeedbackComment> comments = sceneEntries
            .Where(entry => !string.IsNullOrWhiteSpace(entry.Comment))
            .Select(entry =>
            {
                // The same key is stored on the comment so a later decision can be written back
                // against exactly this entry's comment.
                BetaFeedbackDispositionKey dispositionKey = BetaFeedbackDispositionKey.ForComment(entry);
                return new SceneFeedbackComment(
                entry.ReaderName,
                RoundName(roundNames, entry.FeedbackGroupId),
                entry.Comment!,
                feedback.DispositionFor(dispositionKey),
                dispositionKey);
            })
            .ToList();

        // Marks come from every receipt's annotations rather than from the scene entries, so a
        // reader who only marked passages still shows up here even with no scene entry.
        List<SceneFeedbackMark> marks = feedback.Receipts
            .SelectMany(receipt => receipt.Annotations
                .Where(annotation => annotation.SceneId == sceneId)
                .Select(annotation =>
                {
                    // Notes are keyed by annotation id alone, so a decision follows the note
                    // wherever its receipt came from.
                    BetaFeedbackDispositionKey dispositionKey = BetaFeedbackDispositionKey.ForAnnotation(annotation.AnnotationId);
                    return new SceneFeedbackMark(
                    annotation.AnnotationId,
                    annotation.ArtifactId,
                    annotation.ReaderName,
                    RoundName(roundNames, receipt.FeedbackGroupId),
                    annotation.Start,
                    annotation.Length,
                    annotation.Excerpt,
                    annotation.Comment,
                    annotation.Reaction,
                    feedback.DispositionFor(dispositionKey),
                    dispositionKey);
                }))
            .ToList();

        // Readers are counted across both scene entries and passage marks, trimmed and compared
        // ignoring case, so "Ana" in a score sheet and " ana" on a note count once; blank names
        // never count.
        int readerCount = sceneEntries.Select(entry => entry.ReaderName)
            .Concat(marks.Select(mark => mark.ReaderName))
            .Select(name => name.Trim())
            .Where(name => name.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();

        return new SceneFeedbackDigest(MetricReadings(sceneEntries, metrics), comments, marks, readerCount);
    }

    /// <summary>
    /// Returns an empty list when no entry carries a score for any registered metric.
    /// </summary>
    private static IReadOnlyList<SceneFeedbackMetricReading> MetricReadings(IReadOnlyList<BetaFeedbackEntry> sceneEntries, Metrics.MetricRegistry metrics)
    {
        var readings = new List<SceneFeedbackMetricReading>();
        // Readings follow the registry's key order, and scores whose key is not in the registry
        // are never shown.
        foreach (Metrics.MetricKey key in metrics.Keys.Items)
        {
            // Each metric averages every score for that key across all rounds; two readers scoring
            // 3 and 4 plus one scoring 5 in a later round gives 4.0 over 3 values.
            List<double> values = sceneEntries.SelectMany(entry => entry.MetricScores)
                .Where(score => score.MetricKeyId == key.Id.Value)
                .Select(score => score.Value)
                .ToList();
            // A metric nobody scored is left out entirely instead of being reported with a zero
            // average, which keeps Average from throwing on an empty list.
            if (values.Count == 0)
            {
                continue;
            }

            readings.Add(new SceneFeedbackMetricReading(key.Id.Value, key.Name, values.Average(), values.Count));
        }

        return readings;
    }

    // Group names let each comment and note show its round by name rather than a GUID.
    private static Dictionary<Guid, string> RoundNames(BetaFeedbackManager feedback) =>
        feedback.Groups.ToDictionary(group => group.Id, group => group.Name);

    /// <summary>
    /// A comment or note whose group is not on file falls back to "No group" rather than failing
    /// the whole digest.
    /// </summary>
    private static string RoundName(Dictionary<Guid, string> roundNames, Guid feedbackGroupId) =>
        roundNames.TryGetValue(feedbackGroupId, out string? name) ? name : "No group";
}

/// <summary>
/// One margin note on an imported scene: the passage the reader chose in the
/// exported document (pinned by character positions), their comment, and —
/// when they chose one — the reaction they stamped on it.
/// </summary>
public sealed record SceneFeedbackMark(
    Guid AnnotationId,
    Guid ArtifactId,
    string ReaderName,
    string RoundName,
    int SnapshotStart,
    int SnapshotLength,
    string Excerpt,
    string? Comment,
    BetaFeedbackReaction Reaction,
    BetaFeedbackDisposition Disposition,
    BetaFeedbackDispositionKey DispositionKey)
{
    /// <summary>True when the reader actually wrote something, not just reacted.</summary>
    public bool HasComment => !string.IsNullOrWhiteSpace(Comment);

    /// <summary>True when the reader said nothing beyond the reaction itself.</summary>
    public bool IsReactionOnly => Reaction.IsStamped() && !HasComment;
}
