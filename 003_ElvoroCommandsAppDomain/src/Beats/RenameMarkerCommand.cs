/*
 * Renames a marker by giving the shared rename base delegates for lookup by id, reading the name,
 * renaming through the registry and deep-cloning it. It also supplies ordinal name comparison and
 * the key collection.
 */
using System;
using Elvoro.AppDomain.Beats;
using Elvoro.Commands.AppDomain.Shared;
using Elvoro.Core.Ids;

namespace Elvoro.Commands.AppDomain.Beats;

/// <summary>Renames one marker key in a sublevel-wide registry.</summary>
public class RenameMarkerCommand : RenameNamedIdentityCommand<MarkerRegistry, Marker>
{
    public RenameMarkerCommand(Func<MarkerRegistry> resolveRegistry, MarkerId keyId, string newName)
        : base(
            resolveRegistry, keyId.Value, newName,
            (registry, id) => registry.Keys.Get(id),
            key => key.Name,
            (registry, key, name) => registry.RenameKey(key, name),
            registry => registry.CloneDeep(),
            StringComparison.Ordinal,
            registry => registry.Keys) { }

    /// <summary>
    /// Keeps only the key's id, so the marker is looked up again through the registry on each
    /// resolve.
    /// </summary>
    public RenameMarkerCommand(MarkerRegistry registry, Marker key, string newName)
        : this(() => registry, key.Id, newName) { }

    public override string DisplayLabel => "Rename marker";
}
