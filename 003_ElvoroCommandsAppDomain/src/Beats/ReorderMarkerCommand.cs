/*
 * Moves a marker key within its registry by passing the shared reorder base the registry's key
 * set, the source and target ids, a drop index and a shallow registry clone. The base stores the
 * raw Guid values.
 */
using System;
using Elvoro.AppDomain.Beats;
using Elvoro.Commands.AppDomain.Shared;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;

namespace Elvoro.Commands.AppDomain.Beats;

/// <summary>Reorders one marker key in a sublevel-wide registry.</summary>
public class ReorderMarkerCommand : ReorderNamedIdentitySetCommand<MarkerRegistry, Marker>
{
    public ReorderMarkerCommand(
        Func<MarkerRegistry> resolveRegistry,
        MarkerId fromKeyId,
        MarkerId toKeyId,
        int dropIndex)
        : base(resolveRegistry, registry => registry.Keys, fromKeyId.Value, toKeyId.Value, dropIndex,
            registry => registry.CloneShallow()) { }

    /// <summary>
    /// The shadow is rebuilt over the cloned registry. The base's stored FromId and ToId are
    /// wrapped back into MarkerId values, and DropIndex is carried over unchanged.
    /// </summary>
    protected override Command CreateShadowOver(Func<MarkerRegistry> resolveClone) =>
        new ReorderMarkerCommand(
            resolveClone,
            new MarkerId(FromId),
            new MarkerId(ToId),
            DropIndex);

    public ReorderMarkerCommand(
        MarkerRegistry registry,
        MarkerId fromKeyId,
        MarkerId toKeyId,
        int dropIndex)
        : this(() => registry, fromKeyId, toKeyId, dropIndex) { }
}
