using System;
using System.Collections.Generic;
using Elvoro.AppDomain.Map;
using Elvoro.Commands.AppDomain.Shared;
using Elvoro.Core.Support.Exceptions;
using Elvoro.VisualCore.Geometry;
using Elvoro.VisualCore.Map;

namespace Elvoro.Commands.AppDomain.Map {
    /// <summary>
    /// Sets the position of one or more location points as one batch
    /// transition. Each move carries the point's prior and new position;
    /// admission rejects a new position that does not fit its region
    /// shape.
    /// </summary>
    public partial class LocationPointSetCommand : BatchTransitionCommand<MapManager, LocationPoint, MapPoint> {
        /// <summary>
        /// Each key is a point id; From is kept for undo and To is applied.
        /// </summary>
        private readonly Func<MapManager> _resolveManager;
        private readonly IReadOnlyList<Guid> _movedPointIds;
        private readonly IReadOnlyDictionary<Guid, (MapPoint From, MapPoint To)> _moves;

        public LocationPointSetCommand(
            MapManager manager,
            IReadOnlyDictionary<Guid, (MapPoint From, MapPoint To)> moves)
            : this(() => manager, moves) { }

        /// <summary>
        /// Only target positions are checked; a point with no region is always accepted.
        /// </summary>
        protected override void ValidateAdmission() {
            base.ValidateAdmission();
            foreach (var (_, toPosition) in _moves.Values) {
                MapRegionShape? toShape = toPosition.Region;
                if (toShape is null) continue;
                // The check uses the normalised Nx and Ny coordinates.
                if (!MapRegionGeometry.IsValid(toShape, new PointD(toPosition.Nx, toPosition.Ny)))
                    throw new HighLevelValidateException("Location point region shape is invalid.");
            }
        }
    }
}
