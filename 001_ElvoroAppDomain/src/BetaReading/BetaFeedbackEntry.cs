/*
 * Immutable record of one reader's feedback on a target: the constructor carries the core data,
 * and import and route details are optional init-only properties set by an object initializer or
 * `with`.
 */
using System;
using System.Collections.Generic;

namespace Elvoro.AppDomain.BetaReading {
	public sealed record BetaFeedbackEntry(
		Guid TargetId,
		BetaFeedbackTargetKind TargetKind,
		string ReaderName,
		IReadOnlyList<MetricScore> MetricScores,
		string Comment) {
		public Guid FeedbackGroupId { get; init; }
		public Guid WorkspaceId { get; init; }
		public Guid ArtifactId { get; init; }
		/// <summary>
		/// The string properties default to empty, never null. The Guid and int properties stay at
		/// Guid.Empty and 0 when an entry is built from the constructor alone.
		/// </summary>
		public string ImportedWorkspaceName { get; init; } = string.Empty;
		public string SourceTargetReference { get; init; } = string.Empty;
		public string ImportedLevelName { get; init; } = string.Empty;
		public string FeedbackLevelKey { get; init; } = string.Empty;
		public string ImportedStoryPath { get; init; } = string.Empty;
		public string ImportedTitle { get; init; } = string.Empty;
		public int ImportedCoveredSceneCount { get; init; }
		public int ReadingTimeSeconds { get; init; }
		public Guid StoryRouteId { get; init; }
		public string ImportedStoryRouteName { get; init; } = string.Empty;
	}
}
