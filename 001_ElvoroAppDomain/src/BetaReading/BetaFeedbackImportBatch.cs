/*
 * Groups the entries read from one feedback file under its display name. The report, annotations,
 * answers and favorites are null when omitted.
 */
using System.Collections.Generic;

namespace Elvoro.AppDomain.BetaReading {
	public sealed record BetaFeedbackImportBatch(
		string DisplayFileName,
		IReadOnlyList<BetaFeedbackEntry> Contributions,
		BetaFeedbackImportReport? Report = null,
		IReadOnlyList<BetaFeedbackReaderAnnotation>? Annotations = null,
		IReadOnlyList<BetaFeedbackQuestionAnswer>? QuestionAnswers = null,
		IReadOnlyList<BetaFeedbackReaderFavorite>? Favorites = null);
}
