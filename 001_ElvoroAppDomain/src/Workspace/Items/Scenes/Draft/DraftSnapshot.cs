/*
 * Captures a frozen, named copy of a draft document's text, annotations, formats and comments,
 * stamped with a creation time. Freeze is the entry point from a live IDraftDocument: it gives the
 * snapshot a new id and deep-clones every annotation, format and comment instead of sharing item
 * objects with the draft. CloneDeep copies an existing snapshot the same way but keeps its id.
 * Only Name can change after construction.
 */
using Elvoro.Core.Ids;
using Elvoro.Core.Support.BaseClasses;
using Elvoro.Core.Support.Interfaces.BaseProperties;
using Elvoro.AppDomain.Text.Annotations;
using Elvoro.AppDomain.Text.Formatting;

namespace Elvoro.AppDomain.Workspace.Items.Scenes.Draft
{
   public sealed class DraftSnapshot : Identity<DraftSnapshot, DraftSnapshotId>,
      IDeepCloneable<DraftSnapshot>
   {
      public DraftSnapshot(DraftSnapshotId id, string name,
         DateTime createdUtc, string text,
         IReadOnlyList<TextAnnotation> annotations,
         IReadOnlyList<FormatSpan> formats,
         IReadOnlyList<DraftComment> comments) : base(id)
      {
         Name = name;
         CreatedUtc = createdUtc;
         Text = text;
         // ToList copies each incoming list, so later adds or removals on the caller's list do not
         // change the snapshot; the items themselves are shared here, not cloned.
         Annotations = annotations.ToList();
         Formats = formats.ToList();
         Comments = comments.ToList();
      }

      public string Name { get; set; }
      public DateTime CreatedUtc { get; }
      public string Text { get; }
      public IReadOnlyList<TextAnnotation> Annotations { get; }
      public IReadOnlyList<FormatSpan> Formats { get; }
      public IReadOnlyList<DraftComment> Comments { get; }

      public static DraftSnapshot Freeze(string name, DateTime createdUtc,
         IDraftDocument draft)
      {
         return new DraftSnapshot(
            id: DraftSnapshotId.New(),
            name: name,
            createdUtc: createdUtc,
            text: draft.Text,
            annotations: draft.Annotations.Items
               .Select(annotation => annotation.CloneDeep())
               .ToList(),
            formats: draft.Formats.Items
               .Select(format => format.CloneDeep())
               .ToList(),
            comments: draft.Comments.Items
               .Select(comment => comment.CloneDeep())
               .ToList());
      }

      /// <summary>
      /// Keeps the snapshot Id, but each cloned comment gets a fresh DraftCommentId because
      /// DraftComment.CloneDeep creates one.
      /// </summary>
      public DraftSnapshot CloneDeep()
      {
         return new DraftSnapshot(
            id: Id,
            name: Name,
            createdUtc: CreatedUtc,
            text: Text,
            annotations: Annotations
               .Select(annotation => annotation.CloneDeep())
               .ToList(),
            formats: Formats
               .Select(format => format.CloneDeep())
               .ToList(),
            comments: Comments
               .Select(comment => comment.CloneDeep())
               .ToList());
      }
   }
}
