/*
 * Declares review scope, target, answer and reaction values; reaction None is 0, so an unset
 * reaction reads as None.
 */
namespace Elvoro.Viewer.Contracts.Review;

public enum ViewerReviewQuestionScopeKind
{
	WholeStory,
	Level,
	Target
}

public enum ViewerReviewTargetKind
{
	Scene,
	Folder
}

public enum ViewerReviewAnswerKind
{
	FreeText
}

public enum ViewerReaderReaction
{
	None,
	LovedIt,
	Confused,
	FeltOff
}
