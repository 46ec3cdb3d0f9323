using System.Text.Json.Serialization;

namespace Elvoro.Viewer.Contracts.Review;

public sealed record ViewerReviewSpec
(
    ViewerReviewTimelineSpec[] Timelines,
    ViewerReviewTargetLevelSpec[] TargetLevels,
    ViewerReviewMetricSpec[] Metrics,
    ViewerReviewQuestionSpec[] Questions,
    bool RequestComments
)
{
    /// <summary>
    /// Nullable so that an absent value can be told apart from an explicit false.
    /// </summary>
    public bool? NudgeUnanswered { get; init; }
    public bool? CollectFavorites { get; init; }

    // When absent, the unanswered prompt reads as on and favorites read as off.
    [JsonIgnore] public bool OffersUnansweredPrompt => NudgeUnanswered ?? true;
    /// <summary>
    /// Only an explicit true turns favorites on; null and false both read as off.
    /// </summary>
    [JsonIgnore] public bool OffersFavorites => CollectFavorites == true;
}
