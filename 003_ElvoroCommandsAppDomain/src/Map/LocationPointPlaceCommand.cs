using System;
using Elvoro.AppDomain.Map;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Tracks;

namespace Elvoro.Commands.AppDomain.Map {
    /// <summary>
    /// Places a location-point record on a map for a tag. An existing
    /// point for the same tag on the same map is removed first, so
    /// placing again moves the point in one atomic step.
    /// </summary>
    public class LocationPointPlaceCommand : GroupCommand {
        /// <summary>
        /// Resolved on each call so the shadow can route through its shallow clone.
        /// </summary>
        private readonly Func<MapManager> _resolveManager;
        private readonly LocationPoint _point;

        public LocationPointPlaceCommand(
            Func<MapManager> resolveManager,
            [CreationOwned] LocationPoint point) {
            _resolveManager = resolveManager;
            _point = point;
        }

        public LocationPointPlaceCommand(MapManager manager, LocationPoint point)
            : this(() => manager, point) { }

        /// <summary>
        /// Only checks that the point's map exists; the lookup is assumed to throw otherwise, and
        /// its result is discarded.
        /// </summary>
        protected override void ValidateResolution() {
            var manager = _resolveManager();
            manager.Maps.GetById(_point.MapImageId.Value);
        }

        // LocationPoint fields not deep-cloned into the shadow.
        protected override Command CreateShadowCommand() {
            var clone = _resolveManager().CloneShallow();
            return new LocationPointPlaceCommand(() => clone, _point);
        }

        /// <summary>
        /// Remove runs before add, so a manager that allows one point per tag per map never holds
        /// two at once; undo reverses in the other order.
        /// </summary>
        protected override void PopulateCommands() {
            var manager = _resolveManager();
            var existing = manager.PointFor(_point.MapImageId, _point.LocationTagId);
            if (existing != null)
                AddCommand(new LocationPointRemoveCommand(_resolveManager, new[] { existing.Id }));
            AddCommand(new LocationPointAddCommand(_resolveManager, new[] { _point }));
        }
    }
}
