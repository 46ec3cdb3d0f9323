/*
 * Holds a named map picture with an optional image asset. The name is not validated, and
 * CloneShallow keeps the Id and passes the same Image to the new object.
 */
using System;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.BaseClasses;

namespace Elvoro.AppDomain.Map;

public sealed class MapImage : Identity<MapImage, MapImageId>
{
	public MapImage(MapImageId id, string name, ImageAsset? image = null)
		: base(id)
	{
		Name = name;
		Image = image;
	}

	public MapImage(string name, ImageAsset? image = null)
		: this(MapImageId.New(), name, image)
	{
	}

	public string Name { get; set; }

	public ImageAsset? Image { get; set; }

	public MapImage CloneShallow() => new(Id, Name, Image);
}
