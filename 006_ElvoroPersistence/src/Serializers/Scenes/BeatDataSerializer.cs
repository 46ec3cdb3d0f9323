/*
 * Saves and restores BeatData, the record holding a beat's title, description, ordered tags,
 * description formatting spans and tag shifts. Serialize flattens tags and shift tags to Guid ids.
 * Extract resolves those ids against BaseTag objects already registered in the ObjectPool, so
 * every referenced tag must be extracted before this record. A missing tag, unknown format kind,
 * bad inline span or unparseable role aborts the load with an exception.
 */
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Pools;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Persistence.Dtos.Scenes;
using Elvoro.Persistence.Dtos.Text;
using Elvoro.Persistence.Registry;
using Elvoro.Persistence.Serializers.Text;
using Elvoro.Persistence.Sqlite;
using Elvoro.Persistence.SaveFeatures;
using Elvoro.VisualCore.Text;

namespace Elvoro.Persistence.Serializers.Scenes;

/// <summary>Reference-only materializer. BeatData owns tag order and temporal shifts; the Scene layer does not carry tags.</summary>
internal sealed class BeatDataSerializer : EntitySerializer<BeatData, BeatDataDto>
{
    public override int Layer => 11;
    public override string RecordKind => "entity.beat-data";

    protected override BeatDataDto Serialize(BeatData domain) => new()
    {
        Id = domain.Id.Value,
        Title = domain.Title,
        Description = domain.Description,
        TagIds = domain.Tags.Items.Select(tag => tag.Id.Value).ToList(),
        Shifts = domain.Shifts.Items.Select(beat => new TagShiftDto
        {
            Id = beat.Id.Value,
            TagId = beat.TagId.Value,
            TargetTagId = beat.TargetTagId?.Value,
            Valence = beat.Valence,
            Magnitude = beat.Magnitude,
            Role = beat.Role?.ToString()
        }).ToList(),
        DescriptionFormats = domain.DescriptionFormats.Items.Select(TextDtoMap.ToDto).ToList()
    };

    protected override BeatData Extract(
        BeatDataDto dto,
        ObjectPool pool)
    {
        // Tags are kept as object references, so each id must resolve in the pool. For stored ids
        // [A, B] the track becomes [tagA, tagB] in that order.
        IdentityTrack<BaseTag> tags = TrackFactory.NewIdentityStack<BaseTag>();
        foreach (Guid tagId in dto.TagIds)
        {
            if (pool.TryGet(tagId, out BaseTag? tag))
                tags.Add(tag);
            else
                throw new SqliteStoreValidationException($"BeatData {dto.Id} references missing BaseTag {tagId}.");
        }
        BeatData beat = new(new BeatId(dto.Id), dto.Title, dto.Description, tags);
        foreach (FormatSpanDto format in dto.DescriptionFormats)
        {
            if (!StrictEnum.TryParseStrict(format.Kind, out FormatKind kind))
                throw new Elvoro.Persistence.SaveFeatures.PersistenceException(
                    $"BeatData {dto.Id:D} has unknown description format kind '{format.Kind}'.", "extract canonical BeatData record");
            // Only inline kinds are checked against the description's length; other kinds are
            // added without a span check.
            if (FormatKinds.IsInline(kind) && LiveSpanValidation.IsInvalid(format.Start, format.Length, dto.Description.Length))
                throw new Elvoro.Persistence.SaveFeatures.PersistenceException(
                    $"BeatData {dto.Id:D} description format {format.Id:D} has an invalid text span.", "extract canonical BeatData record");
            // BirthSequenceLoad.Resolve receives the beat's EnsureDescriptionBirthSequenceAtLeast
            // method as a callback along with the stored sequence.
            int birthSequence = BirthSequenceLoad.Resolve(beat.EnsureDescriptionBirthSequenceAtLeast, format.BirthSequence);
            beat.DescriptionFormats.Add(new Elvoro.AppDomain.Text.Formatting.FormatSpan(new FormatSpanId(format.Id), kind, format.Start, format.Length, format.IndentLevel, format.ColorHex, birthSequence));
        }
        foreach (TagShiftDto dtoShift in dto.Shifts)
        {
            // TagShift keeps only TagId values, so these lookups just confirm that the tag and its
            // optional target exist and then discard the objects.
            if (!pool.TryGet(dtoShift.TagId, out BaseTag? _))
                throw new SqliteStoreValidationException($"BeatData {dto.Id} references missing BaseTag {dtoShift.TagId}.");
            if (dtoShift.TargetTagId is { } targetTagId && !pool.TryGet(targetTagId, out BaseTag? _))
                throw new SqliteStoreValidationException($"BeatData {dto.Id} references missing BaseTag {targetTagId}.");
            ThreadRole? role = ThreadRoleLoad.Resolve(dtoShift.Role, $"BeatData {dto.Id} shift {dtoShift.Id} has unparseable ThreadRole '{dtoShift.Role}'.");
            beat.Shifts.Add(new TagShift(
                new ShiftId(dtoShift.Id),
                new TagId(dtoShift.TagId),
                dtoShift.TargetTagId is { } target ? new TagId(target) : null,
                dtoShift.Valence,
                dtoShift.Magnitude,
                role));
        }
        // Registration comes last, so if any check above throws, no partly built BeatData is left
        // in the pool.
        pool.Register(beat.Id.Value, beat);
        return beat;
    }

    protected override IEnumerable<BeatData> CollectFrom(ProjectManager project)
        => ProjectSerializer.PersistableGraph.AllBeatData(project);
}
