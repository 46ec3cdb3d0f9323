namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

/// <summary>Wording for a feedback tally of comments and reactions.</summary>
public static class BetaFeedbackCountText
{
	/// <summary>CommentsAndReactions.</summary>
	public static string CommentsAndReactions(int commentCount, int reactionCount)
	{
		// A zero or negative reaction count drops the reactions part entirely, so the text falls
		// back to comments alone, even "0 comments" when both are zero.
		if (reactionCount <= 0)
		{
			return Comments(commentCount);
		}

		// Both parts appear only when each count is positive, joined by " · ", for example 3 and 2
		// give "3 comments · 2 reactions".
		return commentCount <= 0
			? Reactions(reactionCount)
			: Comments(commentCount) + " · " + Reactions(reactionCount);
	}

	/// <summary>Comments.</summary>
	public static string Comments(int commentCount) => commentCount == 1 ? "1 comment" : $"{commentCount:N0} comments";

	/// <summary>Reactions.</summary>
	public static string Reactions(int reactionCount) => reactionCount == 1 ? "1 reaction" : $"{reactionCount:N0} reactions";

	/// <summary>
	/// How many direct-scene readings a metric mean rests on, the mean and where it was read, e.g. "3 direct-scene
	/// readings, 4.2, in Group A on a scale of 1 to 5".
	/// </summary>
	public static string DirectSceneMetricReadingsMean(int readingCount, string meanText, string scopeText, string scaleText) =>
		$"{readingCount:N0} direct-scene readings, {meanText}, in {scopeText} on a scale of {scaleText}";
}
