/*
 * Groups one named reader's target responses, answers and annotations for an artifact and book.
 */
using System;

namespace Elvoro.Viewer.Contracts.Review;

public sealed record ViewerResponseSet
(
    int SectionVersion,
    Guid ResponseSetId,
    Guid ArtifactId,
    Guid BookId,
    string ReaderName,
    ViewerTargetResponse[] TargetResponses,
    ViewerQuestionAnswer[] QuestionAnswers,
    ViewerReaderAnnotation[] Annotations
)
{
    /// <summary>
    /// Not a constructor parameter, so it is set only through an initializer and is null when
    /// omitted.
    /// </summary>
    public ViewerReaderFavorite[] Favorites { get; init; }
}
