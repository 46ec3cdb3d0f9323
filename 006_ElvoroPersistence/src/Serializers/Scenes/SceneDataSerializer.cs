/*
 * Turns a scene into a flat record and rebuilds it on load. Beats, potential scenes, markers and
 * attached notes are stored only as ids, while metrics, consequences and the draft (text, spans,
 * comments, snapshots) are stored in full. Loading runs in two passes over a shared ObjectPool.
 * Extract checks that each referenced id (other than potential scenes) is already pooled, throws
 * on any miss, then builds the scene and registers it. Assemble later fetches that registered
 * instance and adds its potential scenes, so Extract must run first for each id.
 */
using System.Linq;
using Elvoro.AppDomain.Library.Tags.Defaults;
using DefaultTags = Elvoro.AppDomain.Library.Tags.Defaults.DefaultTags;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AppDomain.Workspace.Items.Scenes.Draft;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.AppDomain.Workspace.Support.Enums;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Pools;
using Elvoro.Core.Support.Enums;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Persistence.Dtos.Scenes;
using Elvoro.Persistence.Dtos.Workspace;
using Elvoro.Persistence.Registry;
using Elvoro.Persistence.SaveFeatures;
using Elvoro.Persistence.Serializers.Text;
using Elvoro.Persistence.Sqlite;
using Elvoro.AppDomain.Metrics;
using Elvoro.AppDomain.Workspace.Items.Consequences;
using Elvoro.VisualCore.Text;

namespace Elvoro.Persistence.Serializers.Scenes;

/// <summary>
/// The closed serializer for <see cref="SceneData"/>.
/// </summary>
internal sealed class SceneDataSerializer : EntitySerializer<SceneData, SceneDataDto>
{
    public override int Layer => 12;

    public override string RecordKind => "entity.scene-data";

    /// <summary>
    /// Items that have their own records are reduced to raw id values in their collection order, so
    /// Extract can look them up in the pool. Metrics, consequences and the draft are copied in full
    /// because nothing else stores them.
    /// </summary>
    protected override SceneDataDto Serialize(SceneData domain)
    {
        return new SceneDataDto
        {
            Id = domain.Id.Value,
            Title = domain.Title,
            Summary = domain.Summary,
            Notes = domain.Notes,
            OnScreen = domain.OnScreen,
            Status = (int)domain.Status,
            DraftStatusNudgeDismissed = domain.DraftStatusNudgeDismissed,
            PovCharacterId = domain.PovCharacterId.Value,
            BeatIds = domain.Beats.Items.Select(beatData => beatData.Id.Value).ToList(),
            PotentialSceneIds = domain.Potentials.Items.Select(potential => potential.Id.Value).ToList(),
            MarkerIds = domain.MarkerIds.Select(markerId => markerId.Value).ToList(),
            AttachedNoteIds = domain.AttachedNoteIds.Select(noteId => noteId.Value).ToList(),
            Metrics = domain.Metrics.Items.Select(metricValue => new MetricValueDto
            {
                Id = metricValue.Id.Value,
                MetricKeyId = metricValue.MetricKeyId.Value,
                Value = metricValue.Value,
            }).ToList(),
            Consequences = domain.Consequences.Items.Select(consequence => new ConsequenceDataDto
            {
                Id = consequence.Id.Value,
                OutcomeId = consequence.OutcomeId.Value,
                SubjectTagIds = consequence.SubjectTagIds.Select(id => id.Value).ToList(),
                Scale = consequence.Scale,
                Text = consequence.Text,
            }).ToList(),
            Draft = new SceneDraftDto
            {
                Text = domain.Draft.Text,
                Annotations = domain.Draft.Annotations.Items.Select(TextDtoMap.ToDto).ToList(),
                Formats = domain.Draft.Formats.Items.Select(TextDtoMap.ToDto).ToList(),
                Comments = domain.Draft.Comments.Items.Select(TextDtoMap.ToDto).ToList(),
                Snapshots = domain.Draft.Snapshots.Items.Select(TextDtoMap.ToDto).ToList(),
                CheckedBeatIds = domain.Draft.CheckedBeatIds.Select(id => id.Value).ToList(),
                DismissedBeatIds = domain.Draft.DismissedBeatIds.Select(id => id.Value).ToList(),
            },
        };
    }

    /// <summary>
    /// Validation happens in collection order, and the first failure throws. The scene is
    /// registered in the pool only at the very end, so a record that fails any check is never
    /// registered by this call.
    /// </summary>
    protected override SceneData Extract(SceneDataDto dto, ObjectPool pool)
    {
        // Beats are added in the order of BeatIds. One missing beat aborts the whole scene rather
        // than being skipped.
        var beats = TrackFactory.NewIdentityStack<BeatData>();
        foreach (var beatDataId in dto.BeatIds)
        {
            if (pool.TryGet<BeatData>(beatDataId, out var beatData))
            {
                beats.Add(beatData);
            }
            else
            {
                throw new SqliteStoreValidationException(
                    $"SceneData {dto.Id} references missing BeatData {beatDataId}.");
            }
        }

        // Metric values are stored inside the record, so they are rebuilt directly with their ids
        // and are not looked up in the pool.
        var metrics = TrackFactory.NewIdentityStack<MetricValue>();
        foreach (var metricDto in dto.Metrics)
        {
            metrics.Add(new MetricValue(
                new MetricValueId(metricDto.Id),
                new MetricKeyId(metricDto.MetricKeyId),
                metricDto.Value));
        }

        var povCharacterId = new TagId(dto.PovCharacterId);
        // TagId.None means the scene has no POV and skips the lookup. Any other id must resolve as
        // a CharacterTag, so an id that exists in the pool as some other tag type still fails.
        if (povCharacterId != TagId.None && !pool.TryGet<DefaultTags.CharacterTag>(dto.PovCharacterId, out _))
        {
            throw new SqliteStoreValidationException(
                $"SceneData {dto.Id} references missing or non-character POV tag {dto.PovCharacterId}.");
        }

        var domain = new SceneData(new SceneId(dto.Id), dto.Title, dto.Summary, dto.OnScreen, beats, metrics)
        {
            Status = StrictEnum.Require<SceneStatus>(dto.Status, $"SceneData {dto.Id} Status"),
            DraftStatusNudgeDismissed = dto.DraftStatusNudgeDismissed,
            PovCharacterId = povCharacterId,
            Notes = dto.Notes,
        };
        // Each consequence must name a pooled Outcome, and each of its subject tags must resolve
        // as a BaseTag. The list is sized up front from the DTO count.
        foreach (var consequenceDto in dto.Consequences)
        {
            if (!pool.TryGet<Elvoro.AppDomain.Outcomes.Outcome>(consequenceDto.OutcomeId, out _))
            {
                throw new SqliteStoreValidationException(
                    $"SceneData {dto.Id} consequence {consequenceDto.Id} references missing Outcome {consequenceDto.OutcomeId}.");
            }

            var outcomeId = new OutcomeId(consequenceDto.OutcomeId);
            var subjectTagIds = new System.Collections.Generic.List<TagId>(consequenceDto.SubjectTagIds.Count);
            foreach (var subjectTagId in consequenceDto.SubjectTagIds)
            {
                if (!pool.TryGet<Elvoro.AppDomain.Library.Tags.BaseTag>(subjectTagId, out _))
                {
                    throw new SqliteStoreValidationException(
                        $"SceneData {dto.Id} consequence {consequenceDto.Id} references missing BaseTag {subjectTagId}.");
                }

                subjectTagIds.Add(new TagId(subjectTagId));
            }

            domain.Consequences.Add(new ConsequenceData(
                new ConsequenceId(consequenceDto.Id),
                parentOutcomeId: outcomeId,
                subjectTagIds: subjectTagIds,
                scale: consequenceDto.Scale,
                text: consequenceDto.Text));
        }

        // Markers and notes are stored on the scene only as ids. The pool lookup just proves the
        // target exists; the object it finds is thrown away.
        foreach (var markerId in dto.MarkerIds)
        {
            if (!pool.TryGet<Elvoro.AppDomain.Beats.Marker>(markerId, out _))
            {
                throw new SqliteStoreValidationException(
                    $"SceneData {dto.Id} references missing Marker {markerId}.");
            }

            domain.MarkerIds.Add(new MarkerId(markerId));
        }

        foreach (var noteId in dto.AttachedNoteIds)
        {
            if (!pool.TryGet<Elvoro.AppDomain.Library.Background.BackgroundNote>(noteId, out _))
            {
                throw new SqliteStoreValidationException(
                    $"SceneData {dto.Id} references missing BackgroundNote {noteId}.");
            }

            domain.AttachedNoteIds.Add(new BackgroundNoteId(noteId));
        }

        // A null draft is reported as a PersistenceException rather than a validation error, and
        // loading stops before any span is read.
        var draftDto = dto.Draft
            ?? throw new PersistenceException(
                $"SceneData {dto.Id:D} is missing its canonical draft.",
                "extract canonical SceneData record");
        domain.Draft.Text = draftDto.Text;
        foreach (var spanDto in draftDto.Formats)
        {
            // An unknown format kind fails the whole load here. Snapshot formats further down are
            // treated differently: a kind that cannot be parsed is dropped there.
            if (!StrictEnum.TryParseStrict(spanDto.Kind, out Elvoro.VisualCore.Text.FormatKind spanKind))
            {
                throw new SqliteStoreValidationException(
                    $"SceneData {dto.Id} FormatSpan {spanDto.Id} has unknown format kind '{spanDto.Kind}'.");
            }

            // Only inline kinds are range-checked against the draft text, so other kinds keep
            // whatever Start and Length were saved. The message shows the half-open range: start 8
            // with length 5 appears as [8,13).
            if (FormatKinds.IsInline(spanKind) && LiveSpanValidation.IsInvalid(spanDto.Start, spanDto.Length, draftDto.Text.Length))
            {
                throw new SqliteStoreValidationException(
                    $"SceneData {dto.Id} FormatSpan {spanDto.Id} has an invalid span [{spanDto.Start},{spanDto.Start + spanDto.Length}) for text length {draftDto.Text.Length}.");
            }

            // The same helper resolves birth sequences for spans, annotations and comments, each
            // time against the draft the item is being added to.
            var spanBirthSequence = BirthSequenceLoad.Resolve(domain.Draft, spanDto.BirthSequence);
            domain.Draft.Formats.Add(new Elvoro.AppDomain.Text.Formatting.FormatSpan(
                new Elvoro.Core.Ids.FormatSpanId(spanDto.Id),
                spanKind,
                spanDto.Start,
                spanDto.Length,
                spanDto.IndentLevel,
                spanDto.ColorHex,
                spanBirthSequence));
        }

        // Valued inline spans are grouped by kind and sorted by Start, and each one is tested
        // against the spans of the same kind already accepted. Spans of different kinds are never
        // compared.
        var opaqueFormatsByKind = new System.Collections.Generic.Dictionary<Elvoro.VisualCore.Text.FormatKind, System.Collections.Generic.List<Elvoro.AppDomain.Text.Formatting.FormatSpan>>();
        foreach (var span in domain.Draft.Formats.Items
            .Where(span => FormatKinds.IsValuedInline(span.Kind))
            .OrderBy(span => span.Start)
            .ToList())
        {
            if (!opaqueFormatsByKind.TryGetValue(span.Kind, out var runs))
            {
                opaqueFormatsByKind[span.Kind] = runs = new System.Collections.Generic.List<Elvoro.AppDomain.Text.Formatting.FormatSpan>();
            }
            // Validate effect of the overlap that would be created by this span.
            if (runs.Any(existing => existing.Start < span.Start + span.Length && span.Start < existing.Start + existing.Length))
            {
                throw new SqliteStoreValidationException($"SceneData {dto.Id} FormatSpan {span.Id.Value} ({span.Kind}) overlaps another {span.Kind} run at [{span.Start},{span.Start + span.Length}).");
            }
            runs.Add(span);
        }
        // An annotation needs a span that lies inside the draft text and exactly one target.
        // Setting both TagId and NoteId is rejected, and so is setting neither. Only then are its
        // targets resolved against the pool.
        foreach (var annotationDto in draftDto.Annotations)
        {
            if (LiveSpanValidation.IsInvalid(annotationDto.Start, annotationDto.Length, draftDto.Text.Length))
            {
                throw new SqliteStoreValidationException(
                    $"SceneData {dto.Id} TextAnnotation {annotationDto.Id} has an invalid span [{annotationDto.Start},{annotationDto.Start + annotationDto.Length}) for text length {draftDto.Text.Length}.");
            }
            if ((annotationDto.TagId is null) == (annotationDto.NoteId is null))
            {
                throw new SqliteStoreValidationException(
                    $"SceneData {dto.Id} TextAnnotation {annotationDto.Id} must target exactly one of TagId/NoteId.");
            }
            AnnotationTargetValidation.RequireResolves("SceneData", dto.Id, annotationDto, pool);

            // The message passed in is the one used if the saved role string cannot be parsed.
            var threadRole = ThreadRoleLoad.Resolve(annotationDto.Role, $"SceneData {dto.Id} TextAnnotation {annotationDto.Id} has unparseable ThreadRole '{annotationDto.Role}'.");

            int birthSequence = BirthSequenceLoad.Resolve(domain.Draft, annotationDto.BirthSequence);

            domain.Draft.Annotations.Add(new Elvoro.AppDomain.Text.Annotations.TextAnnotation(
                new Elvoro.Core.Ids.AnnotationId(annotationDto.Id),
                tagId: annotationDto.TagId is null ? null : new Elvoro.Core.Ids.TagId(annotationDto.TagId.Value),
                targetTagId: annotationDto.TargetTagId is null ? null : new Elvoro.Core.Ids.TagId(annotationDto.TargetTagId.Value),
                role: threadRole,
                start: annotationDto.Start,
                length: annotationDto.Length,
                birthSequence: birthSequence,
                noteId: annotationDto.NoteId is null ? null : new Elvoro.Core.Ids.BackgroundNoteId(annotationDto.NoteId.Value),
                comment: annotationDto.Comment));
        }
        // Comments get the same span check as annotations, but no pool lookup, because they point
        // at nothing outside the draft.
        foreach (var commentDto in draftDto.Comments)
        {
            if (LiveSpanValidation.IsInvalid(commentDto.Start, commentDto.Length, draftDto.Text.Length))
            {
                throw new SqliteStoreValidationException(
                    $"SceneData {dto.Id} DraftComment {commentDto.Id} has an invalid span [{commentDto.Start},{commentDto.Start + commentDto.Length}) for text length {draftDto.Text.Length}.");
            }
            var birthSequence = BirthSequenceLoad.Resolve(domain.Draft, commentDto.BirthSequence);
            domain.Draft.Comments.Add(new Elvoro.AppDomain.Workspace.Items.Scenes.Draft.DraftComment(
                new Elvoro.Core.Ids.DraftCommentId(commentDto.Id), commentDto.Body, commentDto.Author,
                commentDto.CreatedAt, commentDto.Resolved, commentDto.Start, commentDto.Length, birthSequence));
        }
        // Snapshot annotations are checked only for target resolution. They get no span check and
        // no exactly-one-target check. Snapshot spans keep their saved birth sequence as is
        // instead of going through BirthSequenceLoad.
        foreach (var snapshotDto in draftDto.Snapshots)
        {
            foreach (var annotationDto in snapshotDto.Annotations)
            {
                AnnotationTargetValidation.RequireResolves("SceneData", dto.Id, annotationDto, pool);
            }

            var decodedFormats = new System.Collections.Generic.List<Elvoro.AppDomain.Text.Formatting.FormatSpan>(snapshotDto.Formats.Count);
            foreach (var spanDto in snapshotDto.Formats)
            {
                // Enum.TryParse is used here instead of the strict parser, and a span it cannot
                // parse is skipped silently rather than failing the load.
                if (!System.Enum.TryParse<Elvoro.VisualCore.Text.FormatKind>(spanDto.Kind, out var spanKind))
                {
                    continue;
                }

                decodedFormats.Add(new Elvoro.AppDomain.Text.Formatting.FormatSpan(
                    new Elvoro.Core.Ids.FormatSpanId(spanDto.Id), spanKind, spanDto.Start, spanDto.Length, spanDto.IndentLevel, spanDto.ColorHex, spanDto.BirthSequence));
            }

            domain.Draft.Snapshots.Add(new Elvoro.AppDomain.Workspace.Items.Scenes.Draft.DraftSnapshot(
                new Elvoro.Core.Ids.DraftSnapshotId(snapshotDto.Id),
                snapshotDto.Name,
                snapshotDto.CreatedUtc,
                snapshotDto.Text,
                snapshotDto.Annotations.Select(TextDtoMap.FromSnapshotDto).ToList(),
                decodedFormats,
                snapshotDto.Comments.Select(TextDtoMap.FromSnapshotDto).ToList()));
        }

        // Checked and dismissed beat ids are filtered against the scene's own beats, and ids that
        // match no beat are dropped without error. For example, beats {A,B} with checked {B,C}
        // keeps only B.
        var beatIdsInScene = beats.Items.Select(beat => beat.Id.Value).ToHashSet();
        domain.Draft.CheckedBeatIds.AddRange(
            draftDto.CheckedBeatIds.Where(beatIdsInScene.Contains).Select(id => new BeatId(id)));
        domain.Draft.DismissedBeatIds.AddRange(
            draftDto.DismissedBeatIds.Where(beatIdsInScene.Contains).Select(id => new BeatId(id)));

        // The scene is registered under its id as SceneData and again as ISceneExplore. Both
        // registrations use the same instance and the same id.
        pool.Register(domain.Id.Value, domain);
        pool.RegisterAlso(domain.Id.Value, (Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances.ISceneExplore)domain);

        return domain;
    }

    /// <summary>
    /// This uses Get rather than TryGet, because Extract must already have registered this id.
    /// Potential scenes are the only references added in this later pass, and a missing one throws
    /// just as in Extract.
    /// </summary>
    protected override void Assemble(SceneDataDto dto, ObjectPool pool)
    {
        var domain = pool.Get<SceneData>(dto.Id);
        foreach (var potentialSceneId in dto.PotentialSceneIds)
        {
            if (pool.TryGet<PotentialScene>(potentialSceneId, out var potentialScene))
            {
                domain.Potentials.Add(potentialScene);
            }
            else
            {
                throw new SqliteStoreValidationException(
                    $"SceneData {dto.Id} references missing PotentialScene {potentialSceneId}.");
            }
        }
    }

    /// <summary>
    /// The scenes to save are exactly those that ProjectSerializer.PersistableGraph yields for the
    /// project.
    /// </summary>
    protected override System.Collections.Generic.IEnumerable<SceneData> CollectFrom(ProjectManager project)
        => ProjectSerializer.PersistableGraph.AllSceneData(project);
}
