/*
 * Converts Trait entities to and from TraitDto records in two load passes. Serialize flattens a
 * trait into ids, text and text DTOs. Extract rebuilds the trait with its key, images and formats
 * and registers it in the pool. Assemble then fetches that trait by id and adds its annotations,
 * so it must run after Extract for the same record. CollectFrom finds the traits to save by
 * walking folders reachable from tag types, tags and the library recycle bin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.TagItems;
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Text.Annotations;
using Elvoro.AppDomain.Text.Formatting;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Structures.Pools;
using Elvoro.Persistence.Dtos.Library.Traits;
using Elvoro.Persistence.Dtos.Text;
using Elvoro.Persistence.ProjectSerializer;
using Elvoro.Persistence.Registry;
using Elvoro.Persistence.SaveFeatures;
using Elvoro.Persistence.Serializers.Text;
using Elvoro.Persistence.Sqlite;
using Elvoro.VisualCore.Text;

namespace Elvoro.Persistence.Serializers.Library.Traits;

/// <summary>
/// Persists a <see cref="Trait"/>'s own payload — its text (<see cref="Trait.DisplayText"/>),
/// its image ordering (<c>Trait.Images</c>), its annotations and its own format set
/// (<c>Trait.Formats</c>). The DTO references the shared <see cref="TraitKey"/> by its persisted id.
/// </summary>
internal sealed class TraitSerializer : EntitySerializer<Trait, TraitDto>
{
    public override int Layer => 1;
    public override string RecordKind => "entity.trait";

    /// <summary>
    /// Key and images are stored only as ids, so loading needs them already in the pool. ImageIds
    /// keeps the order of Images.Items, and Extract re-adds them in that order.
    /// </summary>
    protected override TraitDto Serialize(Trait domain) =>
        new()
        {
            Id = domain.Id.Value,
            TraitKeyId = domain.Key.Id.Value,
            DisplayText = domain.DisplayText,
            ImageIds = domain.Images.Items.Select(static image => image.Id.Value).ToList(),
            Annotations = domain.Annotations.Items.Select(TextDtoMap.ToDto).ToList(),
            Formats = domain.Formats.Items.Select(TextDtoMap.ToDto).ToList(),
        };

    protected override Trait Extract(TraitDto dto, ObjectPool pool)
    {
        // A missing key raises PersistenceException, while the later checks raise
        // SqliteStoreValidationException.
        if (!pool.TryGet<TraitKey>(dto.TraitKeyId, out var key))
        {
            throw new PersistenceException(
                $"Trait {dto.Id:D} references missing TraitKey {dto.TraitKeyId:D}.",
                "extract canonical Trait record");
        }

        IdentityTrack<ImageAsset> images = TrackFactory.NewIdentityStack<ImageAsset>();
        // Image ids are resolved in stored order. One unresolved id aborts the load of this trait.
        foreach (Guid imageId in dto.ImageIds)
        {
            if (!pool.TryGet<ImageAsset>(imageId, out ImageAsset? image))
            {
                throw new SqliteStoreValidationException(
                    $"Trait {dto.Id} references missing ImageAsset {imageId}.");
            }
            images.Add(image);
        }

        // The annotation set is left empty here and filled in by Assemble.
        IdentityTrack<TextAnnotation> annotations = TrackFactory.NewIdentityStack<TextAnnotation>();
        // The annotation track starts empty because annotations are added in Assemble.
        Trait recovered = new(new TraitId(dto.Id), key, dto.DisplayText, images, annotations);

        foreach (FormatSpanDto spanDto in dto.Formats)
        {
            // Kind is stored as text. A name that the strict parse rejects fails the load instead
            // of being dropped.
            if (!StrictEnum.TryParseStrict<FormatKind>(spanDto.Kind, out var kind))
            {
                throw new SqliteStoreValidationException(
                    $"Trait {dto.Id} FormatSpan {spanDto.Id} has unknown format kind '{spanDto.Kind}'.");
            }
            // Only inline kinds are bounds-checked against DisplayText, and other kinds keep Start
            // and Length as stored. For example, Start 5 and Length 10 on 12-character text is
            // reported as [5,15) for text length 12.
            if (FormatKinds.IsInline(kind) && LiveSpanValidation.IsInvalid(spanDto.Start, spanDto.Length, dto.DisplayText.Length))
            {
                throw new SqliteStoreValidationException(
                    $"Trait {dto.Id} FormatSpan {spanDto.Id} has an invalid span " +
                    $"[{spanDto.Start},{spanDto.Start + spanDto.Length}) for text length {dto.DisplayText.Length}.");
            }
            // The stored birth sequence is resolved against the trait being built, which already
            // holds the formats added in earlier iterations.
            int resolvedBirthSequence = BirthSequenceLoad.Resolve(recovered, spanDto.BirthSequence);
            recovered.Formats.Add(new FormatSpan(
                new FormatSpanId(spanDto.Id),
                kind,
                spanDto.Start,
                spanDto.Length,
                spanDto.IndentLevel,
                spanDto.ColorHex,
                resolvedBirthSequence));
        }

        // Registration happens after the formats are attached, and Assemble later retrieves this
        // same instance by id.
        pool.Register<Trait>(recovered.Id.Value, recovered);

        return recovered;
    }

    protected override void Assemble(TraitDto dto, ObjectPool pool)
    {
        // Get rather than TryGet, because Extract is expected to have registered this id.
        Trait recovered = pool.Get<Trait>(dto.Id);

        foreach (TextAnnotationDto annotationDto in dto.Annotations)
        {
            // Every annotation is bounds-checked, whatever its role, unlike format spans.
            if (LiveSpanValidation.IsInvalid(annotationDto.Start, annotationDto.Length, dto.DisplayText.Length))
            {
                throw new SqliteStoreValidationException(
                    $"Trait {dto.Id} TextAnnotation {annotationDto.Id} has an invalid span " +
                    $"[{annotationDto.Start},{annotationDto.Start + annotationDto.Length}) for text length {dto.DisplayText.Length}.");
            }
            // Both ids set, or neither, is rejected, so each annotation targets a tag or a note
            // but never both.
            if ((annotationDto.TagId is not null) == (annotationDto.NoteId is not null))
            {
                throw new SqliteStoreValidationException(
                    $"Trait {dto.Id} TextAnnotation {annotationDto.Id} must target exactly one of TagId/NoteId.");
            }
            // Checks that the referenced target ids exist in the pool before the annotation is
            // built.
            AnnotationTargetValidation.RequireResolves("Trait", dto.Id, annotationDto, pool);
            // Role may come back null. The message is used only when the stored text cannot be
            // parsed.
            Elvoro.AppDomain.Workspace.Items.Scenes.Data.ThreadRole? role = ThreadRoleLoad.Resolve(
                annotationDto.Role,
                $"Trait {dto.Id} TextAnnotation {annotationDto.Id} has unparseable ThreadRole '{annotationDto.Role}'.");
            int resolvedBirthSequence = BirthSequenceLoad.Resolve(recovered, annotationDto.BirthSequence);
            // TargetTagId is optional and is not covered by the tag/note exclusivity check above.
            recovered.Annotations.Add(new TextAnnotation(
                new AnnotationId(annotationDto.Id),
                annotationDto.TagId is Guid tagAnnotationId ? new TagId(tagAnnotationId) : null,
                annotationDto.TargetTagId is Guid targetTagId ? new TagId(targetTagId) : null,
                role,
                annotationDto.Start,
                annotationDto.Length,
                resolvedBirthSequence,
                annotationDto.NoteId is Guid noteId ? new BackgroundNoteId(noteId) : null,
                annotationDto.Comment));
        }
    }

    protected override IEnumerable<Trait> CollectFrom(ProjectManager project)
    {
        TagRegistry tagRegistry = project.LibraryManager.Registry;

        // Roots are tag type default folders and tag trait folders, both live and in the recycle
        // bin. The breadth-first walk descends into nested TraitFolders keyed by folder id, and
        // traits are taken from each folder reached. The outer Distinct, keyed by trait id, keeps
        // a trait found through more than one path from being collected twice.
        return ReferenceIdentityTraversal.Distinct(
            ReferenceIdentityTraversal.BreadthFirst(
                    tagRegistry.Types.Items.Select(static tagType => tagType.DefaultFolder)
                        .Concat(tagRegistry.Tags.Items.Select(static tag => tag.TraitFolder))
                        .Concat(project.LibraryRecycleBin.Items.Items.OfType<TagType>().Select(static tagType => tagType.DefaultFolder))
                        .Concat(project.LibraryRecycleBin.Items.Items.OfType<BaseTag>().Select(static tag => tag.TraitFolder)),
                    static subFolder => subFolder.Items.Items.OfType<TraitFolder>(),
                    static subFolder => subFolder.Id.Value,
                    entityDescription: "trait folder")
                .SelectMany(static folder => folder.Items.Items.OfType<Trait>()),
            static trait => trait.Id.Value,
            entityDescription: "trait");
    }
}
