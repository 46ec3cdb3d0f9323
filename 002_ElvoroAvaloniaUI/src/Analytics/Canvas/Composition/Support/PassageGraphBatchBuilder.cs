/*
 * Turns a flat list of passage facts into a wrapped thread graph batch. Passages are grouped by
 * scene: each scene becomes one node whose detail joins its passages' details, and each passage
 * becomes an offshoot under that node. The wrapped builder only knows its own node ids, so each
 * offshoot gets a fresh Guid and a local map ties it back to its scene, detail text and
 * relationship target. After layout, every laid-out node is turned into a passage placement
 * through that map. The small helpers below choose each passage's label, marker, glyph and
 * colours.
 */
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;
using Elvoro.AvaloniaUI.Analytics.Canvas.Rendering.Support;
using Elvoro.VisualCore.Analytics;
using Elvoro.VisualCore.Color;
using Elvoro.VisualCore.Presentation;

namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support;

internal static class PassageGraphBatchBuilder
{
	internal static PassageGraphBatchBuild Build(
		IReadOnlyList<PassageGraphFact> passages,
		PassageGraphPalette palette,
		string fontFamily)
	{
		ArgumentNullException.ThrowIfNull(passages);
		ArgumentNullException.ThrowIfNull(fontFamily);

		// Groups come out in the order each scene id first appears, and the index and title are
		// taken from that scene's first passage. An empty input gives no groups.
		var groups = passages.GroupBy(passage => passage.SceneId).Select(group =>
			new PassageGroup(
				group.Key,
				group.First().SceneIndex,
				group.First().SceneTitle,
				group.ToArray())).ToArray();
		// The inner ToArray calls run the offshoot lambda before the wrapped builder is called, so
		// every offshoot id is already in this map when the node lookup below reads it.
		var passageByOffshootId = new Dictionary<Guid,
			(Guid SceneId, string Detail, Guid? RelationshipTargetTagId)>();
		var build = WrappedThreadGraphBatchBuilder.Build(
			[new WrappedThreadGroupFact(groups.Select(group => new WrappedThreadNodeFact(
				group.SceneId,
				SceneHeader(group),
				string.Join("\n\n", group.Passages.Select(GraphDetail)),
				palette.SceneFill,
				group.Passages.Select(passage =>
				{
					// The id is new on every call, so the map only holds for this one build.
					var offshootId = Guid.NewGuid();
					var detail = GraphDetail(passage);
					passageByOffshootId[offshootId] = (
						group.SceneId, detail, passage.RelationshipTargetTagId);
					// With no role, this colour is the default value and feeds the last two colour
					// slots, while the earlier slot falls back to the palette label colour.
					var roleColor = passage.Role.HasValue
						? RoleColor(passage.Role, palette, palette.Label)
						: default(RgbaColor);
					return new WrappedThreadOffshootFact(
						offshootId,
						MarkerLabel(passage),
						detail,
						palette.MomentFill,
						Marker(passage),
						RoleColor(passage.Role, palette, palette.Label),
						roleColor,
						roleColor,
						passage.IsRelationship ? palette.RelationshipAccent : null,
						ValenceGlyph(passage),
						null);
				}).ToArray()))
				.ToArray(), null)],
			palette.Edge,
			palette.Label,
			fontFamily,
			palette.Edge);
		// Scene nodes keep their own id (the scene id) and are flagged true. Offshoot nodes take
		// their scene id, detail and relationship target from the map and are flagged false. An
		// offshoot id not in the map makes the indexer throw.
		var nodes = build.Nodes.Select(node => !node.IsOffshoot
			? new PassageGraphNodePlacement(
				node.Ordinal, node.Id, true, node.Detail, node.WorldRect)
			: new PassageGraphNodePlacement(
				node.Ordinal,
				passageByOffshootId[node.Id].SceneId,
				false,
				passageByOffshootId[node.Id].Detail,
				node.WorldRect,
				passageByOffshootId[node.Id].RelationshipTargetTagId)).ToArray();
		return new PassageGraphBatchBuild(build.Batch, build.ContentBounds, nodes);
	}

	private static string SceneHeader(PassageGroup group) => group.SceneTitle;

	/// <summary>
	/// Relationship passages win first, then any signed delta, then the source kind. For example, a
	/// plan beat carrying a delta of -2 is labelled "Shift", not "Beat".
	/// </summary>
	private static string MarkerLabel(PassageGraphFact passage)
	{
		if (passage.IsRelationship)
			return string.IsNullOrWhiteSpace(passage.RelationshipTargetName)
				? "Relationship" : passage.RelationshipTargetName!;
		if (passage.SignedDelta.HasValue)
			return "Shift";
		return SourceLabel(passage.SourceKind);
	}

	/// <summary>
	/// The sign and the size of the delta are passed separately, so -3 becomes Icon(-1, 3). A
	/// passage with no delta gets no glyph.
	/// </summary>
	private static string? ValenceGlyph(PassageGraphFact passage) =>
		passage.SignedDelta is { } signedDelta
			? ShiftTier.Icon(Math.Sign(signedDelta), Math.Abs(signedDelta))
			: null;

	/// <summary>
	/// An unlisted source kind throws, and that aborts the whole Build.
	/// </summary>
	private static TreeNodeMarker Marker(PassageGraphFact passage) =>
		passage.SourceKind switch
		{
			AnalyticsSourceKind.DraftAnnotation or
			AnalyticsSourceKind.NoteAnnotation => TreeNodeMarker.Manuscript,
			AnalyticsSourceKind.PlanBeat => TreeNodeMarker.PlanBeat,
			AnalyticsSourceKind.PlanShift => TreeNodeMarker.PlanShift,
			_ => throw new ArgumentOutOfRangeException(
				nameof(passage), passage.SourceKind, "Unknown Analytics source kind.")
		};

	private static string SourceLabel(AnalyticsSourceKind sourceKind) =>
		sourceKind switch
		{
			AnalyticsSourceKind.PlanBeat => "Beat",
			AnalyticsSourceKind.PlanShift => "Shift",
			AnalyticsSourceKind.DraftAnnotation => "Manuscript",
			AnalyticsSourceKind.NoteAnnotation => "Note",
			_ => throw new ArgumentOutOfRangeException(
				nameof(sourceKind), sourceKind, "Unknown Analytics source kind.")
		};

	/// <summary>
	/// Builds a header line from the source, role, relationship and shift parts joined by " · ",
	/// then the passage detail on the next line. A plan beat with role Plant and nothing else gives
	/// "Beat · Plant", a newline, then its detail.
	/// </summary>
	private static string MarkerDetail(PassageGraphFact passage)
	{
		var labels = new List<string> { SourceLabel(passage.SourceKind) };
		if (passage.Role is { } role) labels.Add(RoleLabel(role));
		if (passage.IsRelationship) labels.Add(string.IsNullOrWhiteSpace(passage.RelationshipTargetName)
			? "Relationship" : "→ " + passage.RelationshipTargetName);
		if (passage.SignedDelta is { } signedDelta)
			labels.Add(ShiftTier.ArrowGlyph(Math.Sign(signedDelta), Math.Abs(signedDelta)));
		return string.Join(" · ", labels) + "\n" + passage.Detail;
	}

	/// <summary>
	/// A comment is appended on its own line only when it holds non-whitespace text.
	/// </summary>
	private static string GraphDetail(PassageGraphFact passage) =>
		string.IsNullOrWhiteSpace(passage.Comment)
			? MarkerDetail(passage)
			: MarkerDetail(passage) + "\nComment: " + passage.Comment;

	/// <summary>
	/// Unlike RoleColor, an unlisted role throws here instead of falling back.
	/// </summary>
	private static string RoleLabel(AnalyticsThreadRole role) => role switch
	{
		AnalyticsThreadRole.Plant => "Plant", AnalyticsThreadRole.Reveal => "Reveal",
		AnalyticsThreadRole.Misdirect => "Misdirect", AnalyticsThreadRole.Payoff => "Payoff",
		_ => throw new ArgumentOutOfRangeException(nameof(role), role, null)
	};

	/// <summary>
	/// A null role, or any role not listed, returns the given fallback.
	/// </summary>
	private static RgbaColor RoleColor(
		AnalyticsThreadRole? role,
		PassageGraphPalette palette,
		RgbaColor fallback) => role switch
		{
			AnalyticsThreadRole.Plant => palette.RolePlant,
			AnalyticsThreadRole.Reveal => palette.RoleReveal,
			AnalyticsThreadRole.Misdirect => palette.RoleMisdirect,
			AnalyticsThreadRole.Payoff => palette.RolePayoff,
			_ => fallback
		};

	private sealed record PassageGroup(
		Guid SceneId, int SceneIndex, string SceneTitle,
		IReadOnlyList<PassageGraphFact> Passages);
}
