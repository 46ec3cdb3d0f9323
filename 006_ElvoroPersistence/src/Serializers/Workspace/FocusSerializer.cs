/*
 * Saves and restores workspace focuses, which own workspace scenes and sit at either end of focus
 * connections. Loading takes two steps. Extract builds the focus with empty connection stacks,
 * attaches its scenes from the pool and registers it. Assemble later looks the focus up again and
 * attaches its outgoing and incoming connects. The split is needed because FocusConnectSerializer
 * requires focuses to be pooled before it can build a connect, so connects cannot be resolved when
 * a focus is first created.
 */
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Workspace.Items.Consequences;
using Elvoro.AppDomain.Workspace.Items.Focuses;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.AppDomain.Outcomes;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Workspace.Support.Properties;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Pools;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Persistence.Dtos.Shared;
using Elvoro.Persistence.Dtos.Workspace;
using Elvoro.Persistence.Registry;
using Elvoro.Persistence.Sqlite;

namespace Elvoro.Persistence.Serializers.Workspace;

internal sealed class FocusSerializer : EntitySerializer<Focus, FocusDto>
{
    public override int Layer => 17;
    public override string RecordKind => "entity.focus";

    protected override FocusDto Serialize(Focus domain)
    {
        return new FocusDto
        {
            Id = domain.Id.Value,
            Start = domain.Start,
            Length = domain.Length,
            FocusType = domain.Type,
            Concept = domain.Concept,
            Color = ItemColorDto.From(domain.Color),
            WorkspaceSceneIds = domain.Scenes.Items.Select(workspaceScene => workspaceScene.Id.Value).ToList(),
            OutgoingConnectIds = domain.Outgoing.Items.Select(connect => connect.Id.Value).ToList(),
            IncomingConnectIds = domain.Incoming.Items.Select(connect => connect.Id.Value).ToList(),
        };
    }

    protected override Focus Extract(FocusDto dto, ObjectPool pool)
    {
        var color = ItemColorDto.ToDomain(dto.Color);
        // Fresh empty tracks are passed to the constructor and filled afterwards, and scenes are
        // added in their stored order.
        var scenes = TrackFactory.NewAllModifySeg<WorkspaceScene>(16, dto.Length, dto.Start);
        var outgoing = TrackFactory.NewIdentityStack<FocusConnect>();
        var incoming = TrackFactory.NewIdentityStack<FocusConnect>();
        var focus = new Focus(new FocusId(dto.Id), dto.Start, dto.Length, dto.FocusType, dto.Concept, color,
            scenes, outgoing, incoming);

        foreach (var sceneId in dto.WorkspaceSceneIds)
        {
            // A missing scene stops loading of this focus before it is registered, so no
            // half-built focus enters the pool.
            if (pool.TryGet<WorkspaceScene>(sceneId, out var scene))
                focus.Scenes.Add(scene);
            else
                throw new SqliteStoreValidationException($"Focus {dto.Id} references missing WorkspaceScene {sceneId}.");
        }

        pool.Register(focus.Id.Value, focus);
        return focus;
    }

    protected override void Assemble(FocusDto dto, ObjectPool pool)
    {
        // Get is used rather than TryGet because Extract must already have registered this focus
        // under the same id.
        var focus = pool.Get<Focus>(dto.Id);
        foreach (var connectId in dto.OutgoingConnectIds)
        {
            if (pool.TryGet<FocusConnect>(connectId, out var connect))
                focus.Outgoing.Add(connect);
            else
                throw new SqliteStoreValidationException($"Focus {dto.Id} references missing outgoing FocusConnect {connectId}.");
        }
        foreach (var connectId in dto.IncomingConnectIds)
        {
            if (pool.TryGet<FocusConnect>(connectId, out var connect))
                focus.Incoming.Add(connect);
            else
                throw new SqliteStoreValidationException($"Focus {dto.Id} references missing incoming FocusConnect {connectId}.");
        }
    }

    protected override IEnumerable<Focus> CollectFrom(ProjectManager project) =>
        ProjectSerializer.WorkspacePersistenceGraph.AllFocuses(project);
}
