/*
 * Renames a map image through the shared property-set command, which reads and writes Name,
 * snapshots with a shallow clone and reports a metadata change. The image is looked up by id from
 * the manager each time it is resolved; the second constructor wraps a fixed manager.
 */
using System;
using Elvoro.AppDomain.Map;
using Elvoro.Commands.AppDomain.Shared;
using Elvoro.Core.CommandCore.Invalidation;

namespace Elvoro.Commands.AppDomain.Map
{
    public class MapImageRenameCommand : PropertySetCommand<MapImage, String>
    {
        public MapImageRenameCommand(Func<MapManager> resolveManager, Guid mapImageId, String newName) : base(
               () => resolveManager().Maps.GetById(mapImageId), newName,
               image => image.Name,
               (image, value) => image.Name = value,
               image => image.CloneShallow(),
               changeAspects: ChangeAspects.Metadata
               )
        {
        }

        public MapImageRenameCommand(MapManager manager, Guid mapImageId, String newName) : this(
            () => manager,
            mapImageId,
            newName
            )
        {

        }
    }
}
