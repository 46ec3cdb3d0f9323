/*
 * Models a marker that ties a location tag to a position on one map image. The full constructor
 * validates both ids, and the short one makes a new id.
 */
using System;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Project;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.BaseClasses;

namespace Elvoro.AppDomain.Map;

public sealed class LocationPoint : Identity<LocationPoint, LocationPointId>
{
	public LocationPoint(LocationPointId id, MapImageId mapImageId, TagId locationTagId, MapPoint position)
		: base(id)
	{
		// Both ids are checked against None before any property is set, so a failing call never
		// builds a half-filled point. The position is not checked.
		if (mapImageId == MapImageId.None)
			throw new ArgumentException("A location point must name the map image it sits on.", nameof(mapImageId));
		if (locationTagId == TagId.None)
			throw new ArgumentException("A location point must name the location tag it marks.", nameof(locationTagId));

		MapImageId = mapImageId;
		LocationTagId = locationTagId;
		Position = position;
	}

	public LocationPoint(MapImageId mapImageId, TagId locationTagId, MapPoint position)
		: this(LocationPointId.New(), mapImageId, locationTagId, position)
	{
	}

	public MapImageId MapImageId { get; }

	public TagId LocationTagId { get; }

	/// <summary>
	/// Position is the only settable member. A clone copies the value at call time, so setting
	/// Position on one object later does not change the other.
	/// </summary>
	public MapPoint Position { get; set; }

	/// <summary>
	/// Keeps the same Id, so the copy stands for the same point.
	/// </summary>
	public LocationPoint CloneShallow() => new(Id, MapImageId, LocationTagId, Position);
}
