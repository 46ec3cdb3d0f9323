using System.Text.Json;
using System.Text.Json.Serialization;

namespace Elvoro.Viewer.Contracts.Review;

/// <summary>Reports one judgement whose publication-time question is absent from the restored series.</summary>
public sealed class ViewerReviewOrphanedJudgementException(
    Guid judgementId, Guid questionId, Guid sceneDesignId, Guid mainTimelineId)
    : SystemException($"Judgement {judgementId} cites question {questionId.ToString("D").ToUpperInvariant()} that is no longer present in this series.")
{
    /// <summary>The orphaned judgement.</summary>
    public Guid JudgementId => judgementId;

    /// <summary>The retired attested question identifier.</summary>
    public Guid QuestionId => questionId;

    /// <summary>The targeted satisfaction-scene design.</summary>
    public Guid SceneDesignId => sceneDesignId;

    /// <summary>The judgement's denormalised main-scene timeline predecessor.</summary>
    public Guid MainTimelineId => mainTimelineId;
}
