/*
 * Removes location points by id from a map manager's LocationPoints collection, passing the raw id
 * values to the shared scoped remove command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.Map;
using Elvoro.Commands.AppDomain.Shared;
using Elvoro.Core.Ids;

namespace Elvoro.Commands.AppDomain.Map {
    /// <summary>
    /// Removes location-point records from the manager.
    /// </summary>
    public class LocationPointRemoveCommand : ScopedIdentityRemoveCommand<LocationPoint> {
        /// <summary>
        /// ToList copies the ids at construction, so later changes to the caller's list do not
        /// alter what gets removed.
        /// </summary>
        public LocationPointRemoveCommand(
            Func<MapManager> resolveManager,
            IReadOnlyList<LocationPointId> pointIds)
            : base(
                () => resolveManager().LocationPoints,
                pointIds.Select(id => id.Value).ToList()) { }

        /// <summary>
        /// Takes the point records and keeps only their ids.
        /// </summary>
        public LocationPointRemoveCommand(MapManager manager, IReadOnlyList<LocationPoint> points)
            : this(() => manager,
                points.Select(point => point.Id).ToList()) { }
    }
}
