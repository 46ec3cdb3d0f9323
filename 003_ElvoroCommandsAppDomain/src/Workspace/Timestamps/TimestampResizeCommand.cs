/*
 * Resizes one timestamp on a workspace timestamp track as a group command, either by moving its
 * boundary with a neighbour or, for the last background timestamp resized on the right, by growing
 * or shrinking it alone. ValidateAdmission checks the request, computes the new lengths and stores
 * them in fields. PopulateCommands reads those fields, so admission must run first. It then queues
 * span resizes for the timestamps and, on the background path, identity resizes for the background
 * lanes. The manager is reached through a factory so that a shadow copy can work against a shallow
 * clone.
 */
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.AppDomain.Workspace.Support.Enums;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Contiguous.Identity;
using Elvoro.Core.CommandCore.Contiguous.Span;
using Elvoro.Core.Geometry.Ranges;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Workspace.Timestamps;

public class TimestampResizeCommand : GroupCommand
{
	#region Fields

	/// <summary>
	/// Called on every access rather than captured once, so the shadow command's factory returns
	/// its cloned manager instead of the live one.
	/// </summary>
	private readonly Func<Elvoro.AppDomain.Workspace.WorkspaceManager> _resolveManager;
	private readonly TimestampId _timestampId;
	private readonly int _sizeDelta;
	private readonly bool _left;
	private readonly WorkspaceTimestampArea _area;

	/// <summary>
	/// These fields are set only by ValidateAdmission and read by PopulateCommands.
	/// </summary>
	private TimestampId _adjTimestampId;
	private int _newAdjLength;
	private int _newLength;
	private bool _resizeOnlyTimestamp;
	private int _newBackgroundLaneLength;

	#endregion

	#region Constructors

	/// <summary>
	/// Construct a timestamp resize command with inputs to resolve the timestamps.
	/// </summary>
	public TimestampResizeCommand(
		Func<Elvoro.AppDomain.Workspace.WorkspaceManager> resolveManager,
		TimestampId timestampId,
		int sizeDelta,
		bool left,
		WorkspaceTimestampArea area = WorkspaceTimestampArea.Story)
	{
		_resolveManager = resolveManager;
		_timestampId = timestampId;
		_sizeDelta = sizeDelta;
		_left = left;
		_area = area;
	}

	/// <summary>
	/// Construct a timestamp resize command with the resolved timestamp populated from the manager.
	/// </summary>
	public TimestampResizeCommand(
		Elvoro.AppDomain.Workspace.WorkspaceManager manager,
		Timestamp timestamp,
		int sizeDelta,
		bool left)
		: this(() => manager, timestamp.Id, sizeDelta, left)
	{
	}

	/// <summary>
	/// Construct a timestamp resize command with the resolved timestamp populated from the manager.
	/// </summary>
	public TimestampResizeCommand(
		Elvoro.AppDomain.Workspace.WorkspaceManager manager,
		WorkspaceTimestampArea area,
		Timestamp timestamp,
		int sizeDelta,
		bool left)
		: this(() => manager, timestamp.Id, sizeDelta, left, area)
	{
	}

	#endregion

	#region Shadowing

	protected override Command CreateShadowCommand()
	{
		// The shadow gets its own shallow clone of the manager and the same inputs, so its
		// validation and commands run against the clone.
		var manager = _resolveManager().CloneShallow();

		return new TimestampResizeCommand(
			() => manager,
			_timestampId,
			_sizeDelta,
			_left,
			_area);
	}

	private SpanTrack<Timestamp> ResolveTrack() => _resolveManager().TimestampTrack(_area);

	#endregion

	#region Validations

	protected override void ValidateResolution()
	{
		base.ValidateResolution();
		// Only the lookup matters here; the returned timestamp is discarded.
		ResolveTrack().GetById(_timestampId.Value);
	}

	protected override void ValidateAdmission()
	{
		base.ValidateAdmission();
		var track = _resolveManager().TimestampTrack(_area);

		var timestamp = track.GetById(_timestampId.Value);

		int index = track.IndexOf(timestamp);
		
		// Background path: the last background timestamp resized on its right edge has no
		// neighbour to trade length with, so it changes alone and the background lanes follow the
		// new end.
		if (_area == WorkspaceTimestampArea.Background && index == track.Count - 1 && !_left)
		{
			_resizeOnlyTimestamp = true;
			var rangeOfTimestamp = track.GetRangeOf(timestamp);

			int startIndex = rangeOfTimestamp.Start;

			_newLength = timestamp.Length + _sizeDelta;

			if (_newLength < 1)
			{
				throw new HighLevelValidateException("A timestamp cannot be resized below its minimum length.");
			}

			// With start 10, new length 4 and SpaceLength 100, the new timeline end is 14 * 100 =
			// 1400 in world units.
			int newEndIndex = startIndex + _newLength;
			int newSizeLength = newEndIndex * track.SpaceLength;
			var lanes = _resolveManager().BackgroundLanes.Items;
			
			// The furthest focus end across all background lanes, or 0 when no lane has a focus;
			// the new end may not cut into it.
			int maxLaneEnd = lanes
				.SelectMany(lane => lane.Focuses.Items)
				.Select(focus => focus.Start + focus.Length)
				.DefaultIfEmpty(0)
				.Max();

			if (newSizeLength < maxLaneEnd)
			{
				throw new HighLevelValidateException("A background timestamp cannot be resized past the background focus extent.");
			}

			foreach (var lane in lanes)
			{
				if (lane.AllowSize(newSizeLength))
				{
					continue;
				}

				throw new HighLevelValidateException("A background timestamp cannot be resized because a background lane contains content past the new timeline end.");
			}

			_newBackgroundLaneLength = newSizeLength;

			// Built from the start and the new length, both scaled by SpaceLength; every scene in
			// this timestamp must still fit inside it.
			var timestampSpan = new HalfOpenRange(startIndex * track.SpaceLength, _newLength * track.SpaceLength);

			foreach (var scene in _resolveManager().GetScenesInTimestampSpan(timestamp, _area))
			{
				if (timestampSpan.Contains(_resolveManager().GetSceneWorldRange(scene)))
				{
					continue;
				}

				throw new HighLevelValidateException("Cannot resize a timestamp boundary through a scene.");
			}

			return;
		}
		
		// Boundary path: the timestamp and one neighbour trade _sizeDelta, so their combined
		// length stays the same.
		if (track.Count == 1)
		{
			throw new HighLevelValidateException("Cannot resize the only timestamp.");
		}

		if (index == 0 && _left)
		{
			throw new HighLevelValidateException("Cannot resize the first timestamp on the left.");
		}

		if (index == track.Count - 1 && !_left)
		{
			throw new HighLevelValidateException("Cannot resize the last timestamp on the right.");
		}

		int spaceLength = track.SpaceLength;
		// The two checks above keep index - 1 and index + 1 inside the track.
		var adjTimestamp = _left ? track.Items[index - 1] : track.Items[index + 1];
		_adjTimestampId = adjTimestamp.Id;

		int start = track.GetRangeOf(timestamp).Start;
		int adjStart = track.GetRangeOf(adjTimestamp).Start;

		_newLength = timestamp.Length + _sizeDelta;
		_newAdjLength = adjTimestamp.Length - _sizeDelta;

		if (_newLength < 1 || _newAdjLength < 1)
		{
			throw new HighLevelValidateException("A timestamp cannot be resized below its minimum length.");
		}

		// On a left resize the shared boundary moves, so the start shifts by -_sizeDelta. With
		// start 4 and delta 2, the new span starts at 2 and the neighbour keeps its start. On a
		// right resize the neighbour's start shifts instead.
		int oldSpanStart = _left ? start - _sizeDelta : start;
		var oldSpan = new HalfOpenRange(oldSpanStart * spaceLength, _newLength * spaceLength);

		int adjSpanStart = _left ? adjStart : adjStart + _sizeDelta;
		var adjSpan = new HalfOpenRange(adjSpanStart * spaceLength, _newAdjLength * spaceLength);

		var resolveManager = _resolveManager();
		var adjScenesInSpan = resolveManager.GetScenesInTimestampSpan(adjTimestamp, _area);
		// Scenes from both timestamps are merged by id so that a scene reported by both is checked
		// only once.
		var scenes = resolveManager
			.GetScenesInTimestampSpan(timestamp, _area)
			.Concat(adjScenesInSpan)
			.DistinctBy(scene => scene.Id);

		foreach (var scene in scenes)
		{
			var sceneRange = resolveManager.GetSceneWorldRange(scene);

			// A scene is allowed only if it lies wholly inside one of the two new spans; a scene
			// straddling the moved boundary fails.
			if (oldSpan.Contains(sceneRange) || adjSpan.Contains(sceneRange))
			{
				continue;
			}

			throw new HighLevelValidateException("Cannot resize a timestamp boundary through a scene.");
		}
	}

	#endregion

	#region Commanding

	protected override void PopulateCommands()
	{
		if (_resizeOnlyTimestamp)
		{
			// Background path: resize only the timestamp, then bring every lane that differs to
			// the new timeline length.
			AddCommand(new SpanResizeCommand<Timestamp>(
				() => _resolveManager().TimestampTrack(_area),
				_timestampId.Value,
				_newLength));

			foreach (var lane in _resolveManager().BackgroundLanes.Items)
			{
				// Lanes that already have the target length are skipped, so no command is queued
				// that would do nothing.
				if (lane.Length == _newBackgroundLaneLength)
				{
					continue;
				}

				AddCommand(new IdentityResizeCommand<Lane>(
					() => _resolveManager().BackgroundLanes,
					lane.Id.Value,
					_newBackgroundLaneLength));
			}

			return;
		}

		// The timestamp and its neighbour are resized by equal and opposite amounts, using the
		// lengths computed during admission.
		AddCommand(new SpanResizeCommand<Timestamp>(
			() => _resolveManager().TimestampTrack(_area),
			_timestampId.Value,
			_newLength));

		AddCommand(new SpanResizeCommand<Timestamp>(
			() => _resolveManager().TimestampTrack(_area),
			_adjTimestampId.Value,
			_newAdjLength));
	}

	#endregion

	#region Undo

	protected override void PrepareUndo()
	{
	}

	#endregion
}
