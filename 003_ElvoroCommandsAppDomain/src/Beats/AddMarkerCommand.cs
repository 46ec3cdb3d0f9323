/*
 * Registers a marker key in a marker registry as an undoable command, using the generic
 * add-to-registry base. The base gets a shallow-clone function and a keys accessor. This class
 * supplies the register and unregister calls. The registry is looked up through a resolver each
 * time it is needed.
 */
namespace Elvoro.Commands.AppDomain.Beats;

using System;
using Elvoro.AppDomain.Beats;
using Elvoro.Commands.AppDomain.Shared;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Support.BaseClasses;

public class AddMarkerCommand : AddToRegistryCoreCommand<MarkerRegistry, Marker>
{
    public AddMarkerCommand(Func<MarkerRegistry> resolveRegistry, Marker key)
        : base(resolveRegistry, key, static registry => registry.CloneShallow(), static registry => registry.Keys)
    {
    }

    protected override void Register(MarkerRegistry registry, Marker entity) => registry.RegisterKey(entity);

    protected override void Unregister(MarkerRegistry registry, Marker entity) => registry.UnregisterKey(entity);

    /// <summary>
    /// The shadow is a new command aimed at the cloned registry that the base resolves, adding the
    /// same marker.
    /// </summary>
    protected override Command CreateShadowOver(Func<MarkerRegistry> resolveClone) =>
        new AddMarkerCommand(resolveClone, Entity);

    /// <summary>
    /// Convenience form that wraps a fixed registry in a resolver that always returns it.
    /// </summary>
    public AddMarkerCommand(MarkerRegistry registry, Marker key)
        : this(() => registry, key)
    {
    }
}
