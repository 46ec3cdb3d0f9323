using Elvoro.AppDomain.BetaReading;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Editing.Scene.Feedback;

/// <summary>
/// What the scene writer needs of beta-reader feedback — the account digest
/// and a snapshot's prose — without naming the beta-reading viewmodel:
/// the story workspace supplies it, snapshot prose read off the
/// attached artifact. Absent where no host exists; callers treat a null
/// source as "no feedback".
/// </summary>
public interface ISceneFeedbackSource
{
    /// <summary>Whether the account has any returned feedback at all (enrollment).</summary>
    bool HasFeedbackForStory();

    /// <summary>The account-wide digest for a scene: verdict-grouped respondent
    /// comments, inter-rater, and the arrival filter.</summary>
    SceneFeedbackDigest DigestFor(Guid sceneId);

    /// <summary>The prose of the artifact's pinned snapshot for the scene, for
    /// the terminal comparison row; null when no snapshot or a draft pin.</summary>
    string? SnapshotProse(Guid artifactId, Guid sceneId);

    /// <summary>One disposition write, routed to the beta-reading viewmodel that
    /// holds the pool and the boundary's result handling.</summary>
    void SetDisposition(
        BetaFeedbackDispositionKey key,
        BetaFeedbackDisposition disposition);
}
