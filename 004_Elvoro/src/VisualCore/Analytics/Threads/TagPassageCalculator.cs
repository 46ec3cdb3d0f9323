using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace Elvoro.VisualCore.Analytics.Threads;

/// <summary>
/// One text excerpt showing a tag's narrative presence.
/// </summary>
/// <remarks>
/// <para>
/// The first four fields place the passage: the scene (or note) it belongs
/// to, its position in the requested order and the excerpt shown for it.
/// </para>
/// <para>
/// The last five fields identify the accepted source record and the stored
/// or preview facts read from it. Plan passages never invent text.
/// Manuscript annotation passages carry their comment; NULL is preserved;
/// plan and note passages carry an empty comment.
/// </para>
/// </remarks>
public sealed record TagPassage(
	Guid SceneId,
	string SceneTitle,
	int SceneIndex,
	string Excerpt,
	int Start,
	int Length,
	AnalyticsThreadRole? Role,
	Guid? TargetTagId,

	// Provenance. These fields describe where a passage was accepted from
	// and what stored or preview facts it carries.
	AnalyticsInputLayer Layer,
	AnalyticsSourceKind SourceKind,
	Guid SourceId,
	int? SignedDelta,
	string Comment = "");

/// <summary>
/// Derives one tag's by-scene passage list from accepted Analytics rows.
/// </summary>
/// <remarks>
/// <para>
/// Manuscript annotations are stored facts; a plan moment contributes only
/// its label for the scene it belongs to. The dataset exposes only accepted
/// rows, so no further filtering happens here.
/// </para>
/// <para>
/// A moment may contain both layers. <c>layer == null</c> takes every moment
/// of the scene, ordered by layer and then by ordinal. Manuscript passages
/// carry the first relation recorded on their source; plan passages carry
/// the first relation on the source that involves the tag, or else the
/// signed value's other tag. Roles are looked up by source.
/// </para>
/// </remarks>
public static class TagPassageCalculator
{
	/// <param name="layer">
	/// <c>null</c> lifts across both layers; <see cref="AnalyticsInputLayer.Draft"/>
	/// or <see cref="AnalyticsInputLayer.Plan"/> restricts to that layer.
	/// </param>
	public static ImmutableArray<TagPassage> Calculate(
		AnalyticsDataset dataset,
		Guid tagId,
		IReadOnlyList<Guid> orderedSceneIds,
		AnalyticsInputLayer? layer)
	{
		var passages = ImmutableArray.CreateBuilder<TagPassage>();

		// SceneIndex is the position in orderedSceneIds, not in the dataset, so a skipped id still
		// consumes its index and leaves a gap in the sequence.
		for (var sceneIndex = 0; sceneIndex < orderedSceneIds.Count; sceneIndex++)
		{
			var sceneId = orderedSceneIds[sceneIndex];
			if (!dataset.SceneById.TryGetValue(sceneId, out var scene) ||
			    !dataset.MomentsBySceneId.TryGetValue(sceneId, out var moments))
			{
				// Both a scene record and a moment list are required; a scene with no moment entry
				// yields no passages even if it has manuscript text.
				continue; // a dangling or absent id is silently dropped
			}

			IEnumerable<AnalyticsMoment> selected;
			if (layer.HasValue)
			{
				var selectedLayer = layer.Value;
				// With a layer chosen, moments keep the dataset's own order; only the both-layers
				// case sorts by layer and then by ordinal.
				selected = moments.Where(moment => moment.Layer == selectedLayer);
			}
			else
			{
				selected = moments.OrderBy(moment => moment.Layer).ThenBy(moment => moment.Ordinal);
			}

			foreach (var moment in selected)
			{
				// Anything not Draft is treated as plan, so Plan and any other layer value both
				// take the plan path.
				if (moment.Layer == AnalyticsInputLayer.Draft)
				{
					AddDraftPassages(scene, sceneIndex, moment, tagId, passages);
				}
				else
				{
					AddPlanPassage(scene, sceneIndex, moment, tagId, passages);
				}
			}
		}

		// Note passages join after every scene passage, in dataset order,
		// indexed after the last scene.
		AddNotePassages(dataset, tagId, passages, orderedSceneIds.Count);
		// Notes come after all scene passages, so their SceneIndex starts at the scene count: 4
		// scenes put note 0 at index 4.
		return passages.ToImmutable();
	}

	private static void AddNotePassages(
		AnalyticsDataset dataset,
		Guid tagId,
		ImmutableArray<TagPassage>.Builder passages,
		int sceneCount)
	{
		for (var noteIndex = 0; noteIndex < dataset.Notes.Length; noteIndex++)
		{
			var note = dataset.Notes[noteIndex];
			foreach (var mention in note.Mentions.Where(mention => mention.TagId == tagId && mention.Length > 0))
			{
				// Clamping keeps Substring in range when a stored span runs past the note text,
				// while the passage still reports the unclamped Start and Length. Example: text
				// length 10, Start 8, Length 5 gives start 8, length 2, excerpt of two characters.
				var start = Math.Clamp(mention.Start, 0, note.Text.Length);
				var length = Math.Clamp(mention.Length, 0, note.Text.Length - start);
				passages.Add(new TagPassage(
					note.NoteId,
					note.Title,
					sceneCount + noteIndex,
					note.Text.Substring(start, length),
					mention.Start,
					mention.Length,
					null,
					null,
					AnalyticsInputLayer.Draft,
					AnalyticsSourceKind.NoteAnnotation,
					mention.SourceId,
					null));
			}
		}
	}

	private static void AddDraftPassages(
		AnalyticsSceneFacts scene,
		int sceneIndex,
		AnalyticsMoment moment,
		Guid tagId,
		ImmutableArray<TagPassage>.Builder passages)
	{
		// One passage per source: duplicate presences from the same source keep only the first,
		// and zero or negative lengths are dropped before the sort by Start.
		var distinctPresences = moment.Presences
			.Where(presence => presence.TagId == tagId && presence.Length > 0)
			.DistinctBy(presence => presence.SourceId)
			.OrderBy(presence => presence.Start);

		foreach (var presence in distinctPresences)
		{
			var start = Math.Clamp(presence.Start, 0, scene.ManuscriptText.Length);
			var length = Math.Clamp(
				presence.Length,
				0,
				scene.ManuscriptText.Length - start);
			// The relation is matched by source alone, not by tag, so it may not involve this tag;
			// in that case otherTag falls to FromTagId.
			var relation = moment.Relations.FirstOrDefault(candidate => candidate.SourceId == presence.SourceId);
			var otherTag = relation is null
				? (Guid?)null
				: relation.FromTagId == tagId ? relation.ToTagId : relation.FromTagId;
			var role = moment.Roles.FirstOrDefault(candidate => candidate.SourceId == presence.SourceId)?.Role;

			passages.Add(new TagPassage(
				scene.SceneId,
				scene.Title,
				sceneIndex,
				scene.ManuscriptText.Substring(start, length),
				presence.Start,
				presence.Length,
				role,
				otherTag,
				AnalyticsInputLayer.Draft,
				presence.SourceKind,
				presence.SourceId,
				null,
				presence.Comment));
		}
	}

	private static void AddPlanPassage(
		AnalyticsSceneFacts scene,
		int sceneIndex,
		AnalyticsMoment moment,
		Guid tagId,
		ImmutableArray<TagPassage>.Builder passages)
	{
		// A source qualifies if any of its presences, relations or signed values touches the tag;
		// Distinct keeps the order of first appearance, presences before relations before signed
		// values.
		var sourceIds = moment.Presences
			.Where(candidate => candidate.TagId == tagId)
			.Select(candidate => candidate.SourceId)
			.Concat(moment.Relations
				.Where(candidate => candidate.FromTagId == tagId || candidate.ToTagId == tagId)
				.Select(candidate => candidate.SourceId))
			.Concat(moment.SignedValues
				.Where(candidate => candidate.TagId == tagId || candidate.TargetTagId == tagId)
				.Select(candidate => candidate.SourceId))
			.Distinct()
			.ToArray();

		for (var index = 0; index < sourceIds.Length; index++)
		{
			var sourceId = sourceIds[index];
			var presence = moment.Presences.FirstOrDefault(candidate =>
				candidate.TagId == tagId && candidate.SourceId == sourceId);
			var relation = moment.Relations.FirstOrDefault(candidate =>
				candidate.SourceId == sourceId &&
				(candidate.FromTagId == tagId || candidate.ToTagId == tagId));
			var signedValue = moment.SignedValues.FirstOrDefault(candidate =>
				candidate.SourceId == sourceId &&
				(candidate.TagId == tagId || candidate.TargetTagId == tagId));
			// Relation kind wins, then a signed value makes it a shift. Otherwise the source came
			// from a presence, so presence is non-null here.
			var sourceKind = relation?.SourceKind
				?? (signedValue is null ? presence.SourceKind : AnalyticsSourceKind.PlanShift);
			var role = moment.Roles.FirstOrDefault(candidate => candidate.SourceId == sourceId)?.Role;
			// Without a relation, a signed value with no target yields no other tag; with a
			// target, the other side is whichever of TagId and TargetTagId is not this tag.
			Guid? otherTag = relation is null
				? signedValue?.TargetTagId is { } target
					? signedValue.TagId == tagId ? target : signedValue.TagId
					: null
				: relation.FromTagId == tagId ? relation.ToTagId : relation.FromTagId;

			// A plan passage shows the moment label as its excerpt with a zero span; the signed
			// delta is Valence times Magnitude, for example -1 and 3 give -3.
			passages.Add(new TagPassage(
				scene.SceneId,
				scene.Title,
				sceneIndex,
				moment.Label,
				0,
				0,
				role,
				otherTag,
				AnalyticsInputLayer.Plan,
				sourceKind,
				sourceId,
				signedValue is null ? (int?)null : signedValue.Valence * signedValue.Magnitude,
				string.Empty));
		}
	}
}
