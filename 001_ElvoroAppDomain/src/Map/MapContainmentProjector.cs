/*
 * Turns a MapManager's location points into a MapContainmentIndex. Each point is paired with the
 * width and height of its map image, so the index gets the raw id values, the Nx/Ny position, the
 * region and the extent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Workspace.Support.Constants;
using Elvoro.Core.Ids;
using Elvoro.VisualCore.Geometry;
using Elvoro.VisualCore.Map;

namespace Elvoro.AppDomain.Map;

public static class MapContainmentProjector
{
	public static MapContainmentIndex Project(MapManager? map)
	{
		// A null manager yields an empty index rather than an error.
		if (map is null)
		{
			return MapContainmentIndex.Create(Array.Empty<MapContainmentPoint>());
		}

		// A missing image, or a width or height that is not positive, falls back to the AppConst
		// defaults. For example, an image 0 wide and 600 high gives (MapDefaultWidth, 600).
		// ToDictionary throws if two images share an id.
		Dictionary<MapImageId, (double Width, double Height)> extents = map.GetAllMaps().ToDictionary(
			image => image.Id,
			image => (
				Width: image.Image?.Width is > 0 and var width ? (double)width : AppConst.MapDefaultWidth,
				Height: image.Image?.Height is > 0 and var height ? (double)height : AppConst.MapDefaultHeight));

		return MapContainmentIndex.Create(map.GetAllPoints().Select(point =>
		{
			(double width, double height) = extents.TryGetValue(point.MapImageId, out var extent) ? extent : (AppConst.MapDefaultWidth, AppConst.MapDefaultHeight);
			return new MapContainmentPoint(
				point.MapImageId.Value,
				point.LocationTagId.Value,
				new PointD(point.Position.Nx, point.Position.Ny),
				point.Position.Region,
				width,
				height);
		}));
	}
}
