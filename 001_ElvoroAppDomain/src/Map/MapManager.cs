/*
 * Owns a project's map images and location points in two identity tracks, plus a CommandManager
 * built from the mutation events and quarantine. Removing a map also removes its points. Lookups
 * filter the point track by map id and tag id. Adding a point does not check that its map exists.
 */
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Settings;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.Interfaces.BaseProperties;

namespace Elvoro.AppDomain.Map;

public sealed class MapManager : ICloneable<MapManager>
{
	private readonly IMutationEvents _mutationEvents;

	public MapManager(IdentityTrack<MapImage> maps, IdentityTrack<LocationPoint> locationPoints, IMutationEvents mutationEvents, ProjectQuarantine? quarantine = null)
	{
		// Null mutation events throw here. The stored reference is reused by both clone methods.
		ArgumentNullException.ThrowIfNull(mutationEvents);
		_mutationEvents = mutationEvents;
		// Without a quarantine, a fresh ProjectQuarantine is made.
		CommandManager = new CommandManager(mutationEvents, quarantine ?? new ProjectQuarantine());
		Maps = maps;
		LocationPoints = locationPoints;
	}

	public MapManager(IMutationEvents mutationEvents, ProjectQuarantine? quarantine = null)
		: this(TrackFactory.NewIdentityStack<MapImage>(), TrackFactory.NewIdentityStack<LocationPoint>(), mutationEvents, quarantine)
	{
	}

	public CommandManager CommandManager { get; }

	public IdentityTrack<MapImage> Maps { get; }

	public IdentityTrack<LocationPoint> LocationPoints { get; }

	/// <summary>
	/// Clones pass no quarantine, so each gets a new ProjectQuarantine and a new CommandManager
	/// through the main constructor.
	/// </summary>
	public MapManager CloneShallow() => new(Maps.CloneShallow(), LocationPoints.CloneShallow(), _mutationEvents);

	/// <summary>
	/// Copies each map and point object into new stacks, so setting a copy's name, image or
	/// position leaves this manager's objects untouched.
	/// </summary>
	public MapManager CloneDeep()
	{
		IdentityTrack<MapImage> mapsCopy = TrackFactory.NewIdentityStack<MapImage>(
			Maps.Items.Select(map => map.CloneShallow()).ToList());
		IdentityTrack<LocationPoint> locationsCopy = TrackFactory.NewIdentityStack<LocationPoint>(
			LocationPoints.Items.Select(point => point.CloneShallow()).ToList());
		return new MapManager(mapsCopy, locationsCopy, _mutationEvents);
	}

	public void Add(MapImage map) => Maps.Add(map);

	public void Remove(MapImage map)
	{
		// PointsOn returns a list copy, so removing from the track inside the loop does not alter
		// the sequence being iterated. Points are removed before their map.
		foreach (LocationPoint point in PointsOn(map.Id))
		{
			LocationPoints.Remove(point);
		}
		Maps.Remove(map);
	}

	public void AddPoint(LocationPoint point) => LocationPoints.Add(point);

	public IReadOnlyList<MapImage> GetAllMaps() => Maps.Items;

	public IReadOnlyList<LocationPoint> GetAllPoints() => LocationPoints.Items;

	public List<LocationPoint> PointsOn(MapImageId mapImageId)
		=> LocationPoints.Items.Where(point => point.MapImageId == mapImageId).ToList();

	/// <summary>
	/// Returns the first point for the pair, or null if there is none.
	/// </summary>
	public LocationPoint? PointFor(MapImageId mapImageId, TagId locationTagId)
		=> LocationPoints.Items.FirstOrDefault(point => point.MapImageId == mapImageId && point.LocationTagId == locationTagId);
}
