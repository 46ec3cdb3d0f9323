/*
 * Converts outcomes to flat records and back, copying each field as it is, with no references to
 * other entities. Saving collects outcomes from the library's outcome registry and from the
 * recycle bin, so deleted but recoverable outcomes survive a save and load.
 */
using System;
using System.Collections.Generic;
using Elvoro.AppDomain.Outcomes;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Pools;
using Elvoro.Persistence.Dtos.Outcomes;
using Elvoro.Persistence.ProjectSerializer;
using Elvoro.Persistence.Registry;

namespace Elvoro.Persistence.Serializers.Outcomes;

internal sealed class OutcomeSerializer : EntitySerializer<Outcome, OutcomeDto>
{
    public override int Layer => 0;
    public override string RecordKind => "entity.outcome";

    protected override OutcomeDto Serialize(Outcome domain) =>
        new()
        {
            Id = domain.Id.Value,
            Name = domain.Name,
            ColorHex = domain.ColorHex,
            RequiredSubjectCount = domain.RequiredSubjectCount,
            IsDirectional = domain.IsDirectional,
            ScalePolicy = domain.ScalePolicy,
            IsTerminal = domain.IsTerminal,
        };

    protected override Outcome Extract(OutcomeDto dto, ObjectPool pool)
    {
        // The constructor receives the stored values directly. RequiredSubjectCount, ScalePolicy
        // and the flags are not checked here, so any limits on them are up to Outcome itself.
        var entity = new Outcome(
            new OutcomeId(dto.Id),
            dto.Name,
            dto.ColorHex,
            dto.RequiredSubjectCount,
            dto.IsDirectional,
            dto.ScalePolicy,
            dto.IsTerminal);
        pool.Register<Outcome>(entity.Id.Value, entity);
        return entity;
    }

    /// <summary>
    /// OfType keeps only Outcome items from the mixed recycle bin. The registry and bin sequences
    /// are then joined and passed through ReferenceIdentityTraversal.Distinct keyed on Id.Value.
    /// </summary>
    protected override IEnumerable<Outcome> CollectFrom(Elvoro.AppDomain.Project.ProjectManager project) =>
        ReferenceIdentityTraversal.Distinct(
            System.Linq.Enumerable.Concat<Outcome>(
                project.LibraryManager.OutcomeRegistry.Keys.Items,
                System.Linq.Enumerable.OfType<Outcome>(project.LibraryRecycleBin.Items.Items)),
            outcome => outcome.Id.Value,
            "outcome");
}
