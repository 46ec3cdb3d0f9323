/*
 * Adds map images to a map manager's Maps collection through the shared scoped add command, with
 * the manager looked up through a resolver.
 */
using System;
using System.Collections.Generic;
using Elvoro.AppDomain.Map;
using Elvoro.Commands.AppDomain.Shared;
using Elvoro.Core.CommandCore;

namespace Elvoro.Commands.AppDomain.Map {
    /// <summary>
    /// Adds map image records to the manager.
    /// </summary>
    public class MapImageAddCommand : ScopedIdentityAddCommand<MapImage> {
        public MapImageAddCommand(
            Func<MapManager> resolveManager,
            IReadOnlyList<MapImage> mapImages)
            : base(() => resolveManager().Maps, mapImages) { }

        /// <summary>
        /// Wraps a fixed manager in a resolver.
        /// </summary>
        public MapImageAddCommand(MapManager manager, IReadOnlyList<MapImage> mapImages)
            : this(() => manager, mapImages) { }
    }
}
