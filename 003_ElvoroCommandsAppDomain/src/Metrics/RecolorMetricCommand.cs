/*
 * Changes a metric key's color hex through the shared property-set command. The key is looked up
 * by id in the registry each time it is resolved.
 */
using Elvoro.AppDomain.Metrics;
using Elvoro.Commands.AppDomain.Shared;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;

namespace Elvoro.Commands.AppDomain.Metrics;

/// <summary>
/// Sets a metric key's swatch color.
/// </summary>
public class RecolorMetricCommand : PropertySetCommand<MetricKey, string>
{
    public RecolorMetricCommand(Func<MetricRegistry> resolveRegistry, MetricKeyId keyId, string newColorHex)
        : base(
            () => resolveRegistry().Keys.Get(keyId.Value),
            newColorHex,
            key => key.ColorHex,
            (key, value) => key.ColorHex = value,
            key => key.CloneShallow(),
            (a, b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase),
            changeAspects: ChangeAspects.Metadata)
    {
    }

    public RecolorMetricCommand(MetricRegistry registry, MetricKey key, string newColorHex)
        : this(() => registry, key.Id, newColorHex)
    {
    }
}
