/*
 * Moves one metric key within the registry's Keys set. It delegates to the shared named-identity
 * reorder command, passing the set selector, the raw from and to id values, the drop index and a
 * shallow-clone function for the registry.
 */
using System;
using Elvoro.AppDomain.Metrics;
using Elvoro.Commands.AppDomain.Shared;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;

namespace Elvoro.Commands.AppDomain.Metrics {
    /// <summary>Reorders a <see cref="MetricKey"/> in the registry's metric set.</summary>
    public class ReorderMetricCommand : ReorderNamedIdentitySetCommand<MetricRegistry, MetricKey> {
        public ReorderMetricCommand(
            Func<MetricRegistry> resolveRegistry,
            MetricKeyId fromKeyId,
            MetricKeyId toKeyId,
            int dropIndex)
            : base(
                resolveRegistry,
                registry => registry.Keys,
                fromKeyId.Value,
                toKeyId.Value,
                dropIndex,
                registry => registry.CloneShallow()) { }

        /// <summary>
        /// Rewraps the stored raw FromId and ToId in MetricKeyId, so the shadow is built through
        /// the same constructor but bound to the clone resolver.
        /// </summary>
        protected override Command CreateShadowOver(Func<MetricRegistry> resolveClone)
            => new ReorderMetricCommand(resolveClone, new MetricKeyId(FromId), new MetricKeyId(ToId), DropIndex);

        public ReorderMetricCommand(
            MetricRegistry registry,
            MetricKeyId fromKeyId,
            MetricKeyId toKeyId,
            int dropIndex)
            : this(() => registry, fromKeyId, toKeyId, dropIndex) { }
    }
}
