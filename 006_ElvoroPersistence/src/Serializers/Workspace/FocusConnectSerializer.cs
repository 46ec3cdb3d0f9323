/*
 * Converts focus connections between domain objects and flat DTOs for SQLite storage, and rebuilds
 * them on load. Serialize copies the endpoint ids, merge offset, reason and each consequence into
 * plain values. Extract resolves both endpoint focuses and every referenced outcome and tag
 * through the shared ObjectPool, and throws SqliteStoreValidationException at the first missing
 * one. It then registers the new connect so that focuses can attach it later. Its Layer is one
 * above the focus serializer's, because focuses must be in the pool before any connect is
 * extracted.
 */
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Workspace.Items.Consequences;
using Elvoro.AppDomain.Workspace.Items.Focuses;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.AppDomain.Outcomes;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Workspace.Support.Properties;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Pools;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Persistence.Dtos.Workspace;
using Elvoro.Persistence.Registry;
using Elvoro.Persistence.Sqlite;

namespace Elvoro.Persistence.Serializers.Workspace;

internal sealed class FocusConnectSerializer : EntitySerializer<FocusConnect, FocusConnectDto>
{
    public override int Layer => 18;
    public override string RecordKind => "entity.focus-connect";

    protected override FocusConnectDto Serialize(FocusConnect domain)
    {
        return new FocusConnectDto
        {
            Id = domain.Id.Value,
            FromId = domain.FromId.Value,
            ToId = domain.ToId.Value,
            MergeOffset = domain.MergeOffset,
            ConnectReason = domain.ConnectReason,
            Consequences = domain.Consequences.Items.Select(consequence => new ConsequenceDataDto
            {
                Id = consequence.Id.Value,
                OutcomeId = consequence.OutcomeId.Value,
                SubjectTagIds = consequence.SubjectTagIds.Select(id => id.Value).ToList(),
                Scale = consequence.Scale,
                Text = consequence.Text,
            }).ToList(),
        };
    }

    protected override FocusConnect Extract(FocusConnectDto dto, ObjectPool pool)
    {
        // Only the ids of the looked-up focuses are used, so the connect holds focus ids rather
        // than Focus objects.
        if (!pool.TryGet<Focus>(dto.FromId, out var from))
            throw new SqliteStoreValidationException($"FocusConnect {dto.Id} references missing from-focus {dto.FromId}.");
        if (!pool.TryGet<Focus>(dto.ToId, out var to))
            throw new SqliteStoreValidationException($"FocusConnect {dto.Id} references missing to-focus {dto.ToId}.");

        var mergeOffset = dto.MergeOffset;
        var connect = new FocusConnect(new FocusConnectId(dto.Id), from.Id, to.Id, mergeOffset, dto.ConnectReason);
        foreach (var consequence in dto.Consequences)
        {
            // The outcome is only checked for existence, and the consequence keeps just its id, so
            // a dangling outcome is rejected here instead of surfacing later.
            if (!pool.TryGet<Outcome>(consequence.OutcomeId, out _))
                throw new SqliteStoreValidationException($"FocusConnect {dto.Id} consequence {consequence.Id} references missing Outcome {consequence.OutcomeId}.");
            var outcome = new OutcomeId(consequence.OutcomeId);
            // The list is presized to the stored count, and the first unknown tag aborts the whole
            // connect, so no partial consequence is added.
            var subjectTagIds = new List<TagId>(consequence.SubjectTagIds.Count);
            foreach (var tagId in consequence.SubjectTagIds)
            {
                if (!pool.TryGet<BaseTag>(tagId, out _))
                    throw new SqliteStoreValidationException($"FocusConnect {dto.Id} consequence {consequence.Id} references missing BaseTag {tagId}.");
                subjectTagIds.Add(new TagId(tagId));
            }
            connect.Consequences.Add(new ConsequenceData(
                new ConsequenceId(consequence.Id),
                outcome,
                subjectTagIds,
                consequence.Scale,
                consequence.Text));
        }

        // Registering under the raw id lets FocusSerializer.Assemble find this connect for both
        // its outgoing and incoming lists.
        pool.Register(connect.Id.Value, connect);
        return connect;
    }

    protected override IEnumerable<FocusConnect> CollectFrom(ProjectManager project) =>
        ProjectSerializer.WorkspacePersistenceGraph.AllConnections(project);
}
