/*
 * Removes map images and the location points on them as one group command. PopulateCommands queues
 * the point removal before the map removal, so children go first. ValidateResolution asks
 * Maps.GetItems for every requested id. The shadow replays the same ids against a shallow clone of
 * the manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.Map;
using Elvoro.Commands.AppDomain.Shared;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;

namespace Elvoro.Commands.AppDomain.Map {
    /// <summary>
    /// Removes map-image records — and, child first, the location points on
    /// them: map removal cascades its points.
    /// </summary>
    public class MapImageRemoveCommand : GroupCommand {
        private readonly Func<MapManager> _resolveManager;
        private readonly IReadOnlyList<MapImageId> _mapImageIds;

        public MapImageRemoveCommand(
            Func<MapManager> resolveManager,
            IReadOnlyList<MapImageId> mapImageIds) {
            _resolveManager = resolveManager;
            _mapImageIds = mapImageIds;
        }

        public MapImageRemoveCommand(MapManager manager, IReadOnlyList<MapImage> mapImages)
            : this(() => manager,
                mapImages.Select(mapImage => mapImage.Id).ToList()) { }

        protected override void ValidateResolution()
            => _resolveManager().Maps.GetItems(_mapImageIds.Select(id => id.Value).ToList());

        /// <summary>
        /// All of the shadow's child commands resolve through () =&gt; clone, so they act on one
        /// shared clone.
        /// </summary>
        protected override Command CreateShadowCommand() {
            var clone = _resolveManager().CloneShallow();
            return new MapImageRemoveCommand(() => clone, _mapImageIds);
        }

        protected override void PopulateCommands() {
            var manager = _resolveManager();
            // Distinct drops repeats: for ids [A, A] with points p1 and p2 on A, the query yields
            // p1, p2, p1, p2 and keeps p1, p2.
            var pointIds = _mapImageIds
                .SelectMany(id => manager.PointsOn(id))
                .Select(point => point.Id)
                .Distinct()
                .ToList();
            AddCommand(new LocationPointRemoveCommand(_resolveManager, pointIds));
            AddCommand(new ScopedIdentityRemoveCommand<MapImage>(
                () => _resolveManager().Maps,
                _mapImageIds.Select(id => id.Value).ToList()));
        }
    }
}
