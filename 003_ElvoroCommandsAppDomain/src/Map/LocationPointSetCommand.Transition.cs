using Elvoro.AppDomain.Map;
using Elvoro.Core.CommandCore.Invalidation;

namespace Elvoro.Commands.AppDomain.Map;

public partial class LocationPointSetCommand
{
    /// <summary>
    /// Points are looked up by id on every step, so the command follows the manager the resolver
    /// returns; the shadow pass runs on a deep clone of the map manager.
    /// </summary>
    public LocationPointSetCommand(
        Func<MapManager> resolveManager,
        IReadOnlyDictionary<Guid, (MapPoint From, MapPoint To)> moves)
        : base(
            resolveManager,
            moves,
            static (manager, id) => manager.LocationPoints.GetById(id),
            static (point, position) => point.Position = position,
            static (manager, ids) =>
            {
                foreach (var id in ids)
                    manager.LocationPoints.GetById(id);
            },
            static (from, to) => from.Equals(to),
            static manager => manager.CloneDeep(),
            ChangeAspects.Layout)
    {
        _resolveManager = resolveManager;
        _moves = moves;
        _movedPointIds = moves.Keys.ToList();
    }
}
