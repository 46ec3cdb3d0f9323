/*
 * Changes a marker's ColorHex through the generic property-set command and reports a metadata
 * change. The getter looks the marker up by id in the resolved registry each time. Colors are
 * compared ordinal and case-insensitively, so "#FFAA00" and "#ffaa00" count as equal.
 */
namespace Elvoro.Commands.AppDomain.Beats;

using System;
using Elvoro.AppDomain.Beats;
using Elvoro.Commands.AppDomain.Shared;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;

public class RecolorMarkerCommand : PropertySetCommand<Marker, string>
{
    public RecolorMarkerCommand(Func<MarkerRegistry> resolveRegistry, MarkerId keyId, string newColorHex)
        : base(
            () => resolveRegistry().Keys.Get(keyId.Value),
            newColorHex,
            static marker => marker.ColorHex,
            static (marker, value) => marker.ColorHex = value,
            static marker => marker.CloneShallow(),
            static (a, b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase),
            ChangeAspects.Metadata)
    {
    }

    /// <summary>
    /// Only the key's id is kept, so the marker is found again by id and not held by reference.
    /// </summary>
    public RecolorMarkerCommand(MarkerRegistry registry, Marker key, string newColorHex)
        : this(() => registry, key.Id, newColorHex)
    {
    }

    public override string DisplayLabel => "Recolor marker";
}
