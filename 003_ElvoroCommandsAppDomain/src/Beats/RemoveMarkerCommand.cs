/*
 * Removes a marker from its registry by id through the generic remove command. That command
 * receives the recycle-bin resolver, a keys accessor, an unregister action and a shallow-clone
 * function for its shadow copy.
 */
namespace Elvoro.Commands.AppDomain.Beats;

using System;
using Elvoro.AppDomain.Beats;
using Elvoro.AppDomain.Project;
using Elvoro.Commands.AppDomain.Shared;
using Elvoro.Core.Ids;

public class RemoveMarkerCommand
    : RemoveNamedIdentitySetEntityCommand<MarkerRegistry, Marker>
{
    public RemoveMarkerCommand(Func<MarkerRegistry> resolveRegistry, Func<RecycleBin> resolveRecycle, MarkerId keyId)
        : base(
            resolveRegistry,
            resolveRecycle,
            keyId.Value,
            static registry => registry.Keys,
            static (registry, key) => registry.UnregisterKey(key),
            static registry => registry.CloneShallow())
    {
    }

    /// <summary>
    /// Convenience form that wraps fixed instances in resolvers and passes on only the marker's id.
    /// </summary>
    public RemoveMarkerCommand(MarkerRegistry registry, RecycleBin recycle, Marker key)
        : this(() => registry, () => recycle, key.Id)
    {
    }
}
