using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.TagItems;
using Elvoro.AppDomain.Library.Background;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Project.Undo;
using Elvoro.AppDomain.Text.Annotations;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AppDomain.Workspace.Items.Scenes.Draft;
using Elvoro.Commands.AppDomain.Library.Tags;
using Elvoro.Commands.AppDomain.Recycle;
using Elvoro.Core.Ids;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Contiguous.Identity;

namespace Elvoro.Commands.AppDomain.Shared
{
    /// <summary>
    /// A sweep over every annotated text in a project — every scene's
    /// draft, trait notes, and background-note bodies, live and within the
    /// recycle bin, plus those captured by the undo history — that strips
    /// the annotations pointing at a set of doomed tags and/or background
    /// notes.
    ///
    /// An annotation may name a
    /// <see cref="TextAnnotation.TagId">Tag</see>,
    /// <see cref="TextAnnotation.TargetTagId">TargetTag</see>, or
    /// <see cref="TextAnnotation.NoteId">BackgroundNote</see>; the scrub
    /// yields one command per text that holds such a reference.
    /// </summary>
    public static class AnnotationReferenceScrub
    {
        /// <summary>
        /// How many annotation records — live, and within draft snapshots —
        /// point at any of the doomed definitions. A record counts once
        /// however many of its slots name doomed definitions.
        /// </summary>
        public static int CountReferences(
            IEnumerable<WorkspaceManager> workspaces,
            LibraryManager library,
            IReadOnlyCollection<TagId>? tagIds,
            IReadOnlyCollection<BackgroundNoteId>? noteIds,
            RecycleBin? recycle = null,
            IUndoHistoryRegistry? undoHistoryRegistry = null)
        {
            // An empty pair of id sets means nothing can match, so the scan is skipped; a null
            // collection counts as empty.
            if ((tagIds?.Count ?? 0) == 0 && (noteIds?.Count ?? 0) == 0)
                return 0;

            // A caller's HashSet is reused as is; any other collection is copied once so each
            // lookup is constant time.
            var tagTargets = tagIds as HashSet<TagId> ?? [.. tagIds ?? Array.Empty<TagId>()];
            var noteTargets = noteIds as HashSet<BackgroundNoteId> ?? [.. noteIds ?? Array.Empty<BackgroundNoteId>()];
            var total = 0;

            foreach (var annotatedText in AllAnnotatedTexts(workspaces, library, recycle, undoHistoryRegistry))
            {
                // A draft's live annotations and each of its snapshots are counted separately, so
                // one annotation kept in the live text and in two snapshots counts three times.
                total += annotatedText.Annotations.Items.Count(a => TargetsAny(a, tagTargets, noteTargets));
                if (annotatedText is IDraftDocument draft)
                    foreach (var snapshot in draft.Snapshots.Items)
                        total += snapshot.Annotations.Count(a => TargetsAny(a, tagTargets, noteTargets));
            }

            return total;
        }

        /// <summary>
        /// The scrub commands for every draft, trait note, and
        /// background-note body holding an annotation that targets any id in
        /// <paramref name="tagIds"/> or <paramref name="noteIds"/>. Only
        /// non-empty scrubs are emitted, so an unreferenced id yields nothing.
        ///
        /// Draft snapshots are part of the scan: a snapshot holding a
        /// targeted annotation is replaced by a copy without it.
        /// </summary>
        public static IEnumerable<Command> BuildScrubCommands(
            IEnumerable<WorkspaceManager> workspaces,
            LibraryManager library,
            IReadOnlyCollection<TagId>? tagIds,
            IReadOnlyCollection<BackgroundNoteId>? noteIds,
            RecycleBin? recycle = null,
            IUndoHistoryRegistry? undoHistoryRegistry = null)
        {
            if ((tagIds?.Count ?? 0) == 0 && (noteIds?.Count ?? 0) == 0)
                yield break;

            var tagTargets = tagIds as HashSet<TagId> ?? [.. tagIds ?? Array.Empty<TagId>()];
            var noteTargets = noteIds as HashSet<BackgroundNoteId> ?? [.. noteIds ?? Array.Empty<BackgroundNoteId>()];

            // Each text yields at most one scrub for its live annotations and one replace command
            // per affected snapshot.
            foreach (var annotatedText in AllAnnotatedTexts(workspaces, library, recycle, undoHistoryRegistry))
            {
                var annotationIds = annotatedText.Annotations.Items
                    .Where(a => TargetsAny(a, tagTargets, noteTargets))
                    .Select(a => a.Id)
                    .ToList();

                // Copied into a local so each deferred command resolves the text of its own loop
                // pass.
                var captured = annotatedText;

                if (annotationIds.Count > 0)
                    yield return new ScrubDraftAnnotationsCommand(() => captured, annotationIds);

                if (annotatedText is not IDraftDocument draft)
                    continue;

                foreach (var snapshot in draft.Snapshots.Items)
                {
                    // Snapshots are treated as immutable: a filtered copy with the same id
                    // replaces the original instead of being edited in place.
                    var remaining = snapshot.Annotations.Where(a => !TargetsAny(a, tagTargets, noteTargets)).ToList();
                    // An equal count means nothing was removed, so the snapshot is left alone and
                    // no command is emitted.
                    if (remaining.Count == snapshot.Annotations.Count)
                        continue;

                    var withoutTargeted = new DraftSnapshot(
                        id: snapshot.Id,
                        name: snapshot.Name,
                        createdUtc: snapshot.CreatedUtc,
                        text: snapshot.Text,
                        annotations: remaining,
                        formats: snapshot.Formats,
                        comments: snapshot.Comments);

                    // Captured so the replace command resolves this draft's snapshot collection
                    // when it runs, not at build time.
                    var capturedSnapshots = draft.Snapshots;
                    yield return new IdentityReplaceCommand<DraftSnapshot>(() => capturedSnapshots, snapshot.Id.Value, withoutTargeted);
                }
            }
        }

        private static bool TargetsAny(
            TextAnnotation annotation,
            HashSet<TagId> tagTargets,
            HashSet<BackgroundNoteId> noteTargets)
        {
            // An annotation matches if any one of its three slots names a doomed id; the && binds
            // tighter than ||, so each check is a slot pair.
            if (annotation.TagId is { } tagId && tagTargets.Contains(tagId)
                || annotation.TargetTagId is { } targetTagId
                && tagTargets.Contains(targetTagId)
                || annotation.NoteId is { } noteId && noteTargets.Contains(noteId))
                return true;
            return false;
        }

        /// <summary>
        /// Everything that carries an annotation set: every scene's draft
        /// (<c>SceneData.Draft</c>), every tag's traits, every background
        /// note's body draft — live, or within the recycle bin — and every
        /// annotated text captured by the undo history. Each text is yielded
        /// once.
        /// </summary>
        private static IEnumerable<IAnnotatedText> AllAnnotatedTexts(
            IEnumerable<WorkspaceManager> workspaces,
            LibraryManager library,
            RecycleBin? recycle,
            IUndoHistoryRegistry? undoHistoryRegistry)
        {
            // Compared by reference, so a text reachable both live and through undo history is
            // scrubbed only once even if its type overrides equality.
            var seen = new HashSet<IAnnotatedText>(ReferenceEqualityComparer.Instance);

            foreach (var workspace in workspaces)
            {
                foreach (var data in workspace.GetAllSceneData())
                    if (seen.Add(data.Draft))
                        yield return data.Draft;
            }

            // Recycled scenes are only scanned when a recycle bin is passed in.
            if (recycle is not null)
            {
                // Documents held by recycled scenes live inside the recycled
                // items, not in any workspace.
                foreach (var data in RecycledSceneDataScan.AllSceneData(recycle))
                    if (seen.Add(data.Draft))
                        yield return data.Draft;
            }

            foreach (var tag in AllTags(library, recycle))
            {
                foreach (var trait in tag.TraitFolder.GetAllTraits())
                    if (seen.Add(trait))
                        yield return trait;
            }

            foreach (var note in AllBackgroundNotes(library, recycle))
                if (seen.Add(note.Draft))
                    yield return note.Draft;

            // Texts captured by undo history are scanned too, so undoing back to them cannot bring
            // back a reference to a deleted definition.
            if (undoHistoryRegistry is not null)
            {
                foreach (var instance in undoHistoryRegistry.EnumerateCapturedInstances<IAnnotatedText>())
                    if (seen.Add(instance))
                        yield return instance;
            }
        }

        /// <summary>
        /// The live tags, plus — when recycling is on — the recycled tags.
        /// </summary>
        private static IEnumerable<BaseTag> AllTags(LibraryManager library, RecycleBin? recycle)
        {
            var live = library.Registry.Tags.Items;

            // Without a bin only live tags are returned; with one, the bin items that are tags are
            // appended.
            return recycle is null
                ? live
                : live.Concat(recycle.Items.Items.OfType<BaseTag>());
        }

        /// <summary>
        /// The live background notes, plus — when recycling is on — the
        /// recycled ones.
        /// </summary>
        private static IEnumerable<BackgroundNote> AllBackgroundNotes(LibraryManager library, RecycleBin? recycle)
        {
            var live = library.AllBackgroundNotes();

            // Same rule as for tags: recycled notes join only when a bin is passed.
            return recycle is null
                ? live
                : live.Concat(recycle.Items.Items.OfType<BackgroundNote>());
        }
    }
}
