/*
 * Converts metric keys to flat records and back, field for field, with no reference to other
 * entities. Saving covers both the live metric registry and metric keys that sit in the library
 * recycle bin.
 */
using System;
using System.Collections.Generic;
using Elvoro.AppDomain.Metrics;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Pools;
using Elvoro.Persistence.Dtos.Metrics;
using Elvoro.Persistence.ProjectSerializer;
using Elvoro.Persistence.Registry;

namespace Elvoro.Persistence.Serializers.Metrics;

internal sealed class MetricKeySerializer : EntitySerializer<MetricKey, MetricKeyDto>
{
    public override int Layer => 0;
    public override string RecordKind => "entity.metric-key";

    protected override MetricKeyDto Serialize(MetricKey domain) =>
        new()
        {
            Id = domain.Id.Value,
            Name = domain.Name,
            Min = domain.Min,
            Max = domain.Max,
            ColorHex = domain.ColorHex,
            ExpectedComplete = domain.ExpectedComplete,
        };

    protected override MetricKey Extract(MetricKeyDto dto, ObjectPool pool)
    {
        // Min, Max and ExpectedComplete pass through exactly as stored. Nothing here checks that
        // Min and Max form a valid range.
        var entity = new MetricKey(
            new MetricKeyId(dto.Id),
            dto.Name,
            dto.Min,
            dto.Max,
            dto.ColorHex,
            dto.ExpectedComplete);
        pool.Register<MetricKey>(entity.Id.Value, entity);
        return entity;
    }

    /// <summary>
    /// Registry keys come first and recycled keys follow. The merged sequence goes to
    /// ReferenceIdentityTraversal.Distinct keyed on Id.Value, with "metric key" as its label.
    /// </summary>
    protected override IEnumerable<MetricKey> CollectFrom(Elvoro.AppDomain.Project.ProjectManager project) =>
        ReferenceIdentityTraversal.Distinct(
            System.Linq.Enumerable.Concat<MetricKey>(
                project.LibraryManager.MetricRegistry.Keys.Items,
                System.Linq.Enumerable.OfType<MetricKey>(project.LibraryRecycleBin.Items.Items)),
            metric => metric.Id.Value,
            "metric key");
}
