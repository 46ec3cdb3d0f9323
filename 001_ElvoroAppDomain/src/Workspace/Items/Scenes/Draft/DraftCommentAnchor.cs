using Elvoro.Core.Ids;

namespace Elvoro.AppDomain.Workspace.Items.Scenes.Draft
{
   /// <summary>
   /// A measured location for one draft comment.
   /// </summary>
   public readonly record struct DraftCommentAnchor(
      DraftCommentId CommentId,
      int Start,
      int Length);
}
