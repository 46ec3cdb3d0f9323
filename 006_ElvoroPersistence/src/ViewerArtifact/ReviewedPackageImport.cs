/*
 * Records for a reviewed package import, holding an artifact id, a project display name and one
 * response set per reader, each of which can be turned into an import batch under a given file
 * name.
 */
using System;
using Elvoro.AppDomain.BetaReading;
using System.Collections.Generic;

namespace Elvoro.Persistence.ViewerArtifact;

public sealed record ReviewedResponseSet(Guid ResponseSetId, string ReaderName, BetaFeedbackImportResult Result, IReadOnlyList<BetaFeedbackReaderAnnotation> Annotations, IReadOnlyList<BetaFeedbackQuestionAnswer> QuestionAnswers, IReadOnlyList<BetaFeedbackReaderFavorite>? Favorites = null)
{
    /// <summary>
    /// The batch takes the result's Imported value and its ToReport output, and passes annotations,
    /// answers and Favorites through as they are, so Favorites stays null when it was not supplied.
    /// </summary>
    public BetaFeedbackImportBatch ToBatch(string displayFileName) => new(displayFileName, this.Result.Imported, this.Result.ToReport(), this.Annotations, this.QuestionAnswers, this.Favorites);
}

public sealed record ReviewedPackageImport(Guid ArtifactId, string ProjectDisplayName, IReadOnlyList<ReviewedResponseSet> ResponseSets);
