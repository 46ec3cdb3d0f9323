/*
 * Persists workspace timestamps as id, text, color and length, and rebuilds each one on load with
 * no references to resolve, then registers it in the pool.
 */
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.AppDomain.Workspace.Support.Properties;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Pools;
using Elvoro.Persistence.Dtos.Shared;
using Elvoro.Persistence.Dtos.Workspace;
using Elvoro.Persistence.Registry;

namespace Elvoro.Persistence.Serializers.Workspace;

internal sealed class TimestampSerializer : EntitySerializer<Timestamp, TimestampDto>
{
    public override int Layer => 21;
    public override string RecordKind => "entity.timestamp";

    protected override TimestampDto Serialize(Timestamp domain)
    {
        return new TimestampDto
        {
            Id = domain.Id.Value,
            Text = domain.Text,
            Color = ItemColorDto.From(domain.Color),
            Length = domain.Length,
        };
    }

    protected override Timestamp Extract(TimestampDto dto, ObjectPool pool)
    {
        // Color goes through ItemColorDto in both directions, the same conversion that
        // FocusSerializer uses.
        var color = ItemColorDto.ToDomain(dto.Color);
        var timestamp = new Timestamp(new TimestampId(dto.Id), dto.Length, color, dto.Text);
        pool.Register(timestamp.Id.Value, timestamp);
        return timestamp;
    }

    protected override IEnumerable<Timestamp> CollectFrom(ProjectManager project) =>
        ProjectSerializer.ReferenceIdentityTraversal.Distinct(
            project.Workspaces.SelectMany(entry =>
                entry.Workspace.Timestamps.Items.Concat(entry.Workspace.BackgroundTimestamps.Items)),
            timestamp => timestamp.Id.Value,
            "timestamp");
}
