/*
 * Adds location points to a map manager's LocationPoints collection by handing that collection,
 * looked up through a resolver, to the shared scoped add command.
 */
using System;
using System.Collections.Generic;
using Elvoro.AppDomain.Map;
using Elvoro.Commands.AppDomain.Shared;

namespace Elvoro.Commands.AppDomain.Map {
    /// <summary>
    /// Adds location-point records to the manager.
    /// </summary>
    internal sealed class LocationPointAddCommand : ScopedIdentityAddCommand<LocationPoint> {
        /// <summary>
        /// The manager is resolved inside the lambda, so a resolver bound to a cloned manager
        /// redirects the add to that clone.
        /// </summary>
        public LocationPointAddCommand(
            Func<MapManager> resolveManager,
            IReadOnlyList<LocationPoint> points)
            : base(() => resolveManager().LocationPoints, points) { }

        public LocationPointAddCommand(MapManager manager, IReadOnlyList<LocationPoint> points)
            : this(() => manager, points) { }
    }
}
