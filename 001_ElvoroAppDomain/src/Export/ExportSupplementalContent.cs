/*
 * Builds an ordered, flat list of heading, label and prose blocks from a project's background
 * notes and tags, for the PlanningPacket export profile only. Collect is the entry point: it
 * recursively walks background-note folders, filtered by an optional set of folder ids, and then
 * tag folders, skipping any folder whose subtree holds no tags. Nesting depth becomes the heading
 * level, clamped to 1–3, so deeper levels all render at level 3. Note prose carries formatting
 * runs and comment snapshots, while trait prose carries only formatting runs.
 */
using System.Linq;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.Background;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.TagItems;
using Elvoro.AppDomain.Text.Formatting;
using Elvoro.AppDomain.Workspace.Items.Scenes.Draft;
using TagFolder = Elvoro.AppDomain.Library.Tags.TagManager.TagFolder;

namespace Elvoro.AppDomain.Export;

/// <summary>
/// Collects Project Library material into export content blocks.
/// </summary>
internal static class ExportSupplementalContent
{
   internal static IReadOnlyList<ExportSupplementalBlock> Collect(
      LibraryManager library,
      ExportOptions options)
   {
      ArgumentNullException.ThrowIfNull(library);
      ArgumentNullException.ThrowIfNull(options);

      // Supplemental content applies only to the PlanningPacket profile; other profiles get an empty
      // list.
      if (options.DocumentProfile != ExportDocumentProfile.PlanningPacket) return Array.Empty<ExportSupplementalBlock>();

      var blocks = new List<ExportSupplementalBlock>();

      if (options.IncludeBackgroundNotes)
      {
         blocks.Add(Heading("Background Notes", 1));
         var scope = options.BackgroundNoteFolderScope;
         // With no scope, root-level notes are exported. With a scope, they are skipped because
         // they sit in no folder, but root folders are still walked and each folder decides for
         // itself.
         if (scope is null || scope.Count == 0)
            foreach (var note in library.BackgroundNoteRoot.Items.Items.OfType<BackgroundNote>()) AddNote(blocks, note, 2);
         foreach (var folder in library.BackgroundNoteRoot.Items.Items.OfType<BackgroundNoteFolder>()) AddNoteFolder(blocks, folder, 2, scope);
      }

      if (options.IncludeLibraryReference)
      {
         blocks.Add(Heading("Library Reference", 1));
         foreach (var folder in library.Tags.Items) AddTagFolder(blocks, folder, 2);
      }

      return blocks;
   }

   private static void AddNoteFolder(ICollection<ExportSupplementalBlock> blocks,
      BackgroundNoteFolder folder,
      int depth,
      IReadOnlySet<Guid>? scope)
   {
      // A folder is emitted if it is selected itself, or if a descendant is selected. In the
      // second case only its heading is added, not its notes, so the path down to the selection
      // stays visible. Example: scope {B}, with B inside A: A's heading is added at level 2 with
      // no notes, then B's heading at level 3 and B's notes at level 3.
      bool wholeFolder = scope is null || scope.Count == 0;
      bool include = wholeFolder || scope!.Contains(folder.Id.Value);
      bool containsSelection = !wholeFolder &&
         folder.Items.Items.OfType<BackgroundNoteFolder>().Any(child => ContainsSelectedFolder(child, scope!));
      if (!include && !containsSelection) return;
      blocks.Add(Heading(folder.Name, depth));
      if (include)
         foreach (var note in folder.Items.Items.OfType<BackgroundNote>()) AddNote(blocks, note, depth + 1);
      // Each child re-checks the scope, so unselected subfolders of a selected folder are left out
      // unless they lead to another selection.
      foreach (var child in folder.Items.Items.OfType<BackgroundNoteFolder>())
         AddNoteFolder(blocks, child, depth + 1, scope);
   }

   private static bool ContainsSelectedFolder(BackgroundNoteFolder folder, IReadOnlySet<Guid> scope) =>
      scope.Contains(folder.Id.Value) ||
      folder.Items.Items.OfType<BackgroundNoteFolder>().Any(child => ContainsSelectedFolder(child, scope));

   private static void AddNote(ICollection<ExportSupplementalBlock> blocks, BackgroundNote note, int depth)
   {
      blocks.Add(Heading(string.IsNullOrWhiteSpace(note.Title) ? "Untitled Note" : note.Title, depth));
      // A note whose text is blank or whitespace yields only its heading.
      if (!string.IsNullOrWhiteSpace(note.Draft.Text))
      {
         blocks.Add(new ExportSupplementalBlock(ExportSupplementalBlockKind.Prose, note.Draft.Text, 0,
            FormatSpanConverter.ToRuns(note.Draft.Formats.Items),
            CaptureComments(note.Draft.Comments.Items)));
      }
   }

   private static void AddTagFolder(ICollection<ExportSupplementalBlock> blocks, TagFolder folder, int depth)
   {
      // Folders whose subtree holds no tags add nothing, not even a heading.
      if (!ContainsTags(folder)) return;
      blocks.Add(Heading(folder.Name, depth));
      foreach (var item in folder.Items.Items)
      {
         // Depth stops growing at 3, matching the level clamp in Heading.
         if (item is TagFolder child) AddTagFolder(blocks, child, Math.Min(depth + 1, 3));
         else if (item is BaseTag tag) AddTag(blocks, tag, Math.Min(depth + 1, 3));
      }
   }

   private static bool ContainsTags(TagFolder folder) =>
      folder.Items.Items.OfType<BaseTag>().Any() ||
      folder.Items.Items.OfType<TagFolder>().Any(ContainsTags);

   private static void AddTag(ICollection<ExportSupplementalBlock> blocks, BaseTag tag, int depth)
   {
      blocks.Add(Heading(tag.Name, depth));
      // Traits whose display text is blank are skipped entirely, label included, so a tag may end
      // up with only its heading.
      foreach (var trait in tag.TraitFolder.GetAllTraits().Where(trait => !string.IsNullOrWhiteSpace(trait.DisplayText)))
      {
         blocks.Add(new ExportSupplementalBlock(ExportSupplementalBlockKind.Label, trait.Name));
         blocks.Add(new ExportSupplementalBlock(ExportSupplementalBlockKind.Prose, trait.DisplayText, 0,
            FormatSpanConverter.ToRuns(trait.Formats.Items)));
      }
   }

   /// <summary>
   /// Levels are clamped to 1–3; for example, 0 becomes 1 and 5 becomes 3.
   /// </summary>
   private static ExportSupplementalBlock Heading(string text, int level) =>
      new(ExportSupplementalBlockKind.Heading, text, Math.Clamp(level, 1, 3));

   /// <summary>
   /// ToList materializes the list immediately, so the comment fields are read at capture time
   /// rather than when the result is enumerated.
   /// </summary>
   internal static IReadOnlyList<ExportDraftCommentSnapshot> CaptureComments(IEnumerable<DraftComment> comments) =>
      comments.Select(comment => new ExportDraftCommentSnapshot(
            comment.Body, comment.Author, comment.CreatedAt, comment.Start, comment.Length)).ToList();
}
