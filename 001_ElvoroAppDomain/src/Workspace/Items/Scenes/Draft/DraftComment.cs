using Elvoro.Core.Ids;
using Elvoro.Core.Support.BaseClasses;
using Elvoro.Core.Support.Interfaces.BaseProperties;

namespace Elvoro.AppDomain.Workspace.Items.Scenes.Draft
{
   /// <summary>
   /// Draft comment record deriving from <see cref="Identity{TSelf, TId}"/>. An
   /// end user comment that is managed by <see cref="IDraftDocument"/>.
   /// Class implements a Core interface supporting deep cloning.
   /// </summary>
   public sealed class DraftComment :
      Identity<DraftComment, DraftCommentId>,
      IDeepCloneable<DraftComment>
   {
      /// <summary>
      /// Constructor for the draft comment.
      /// </summary>
      /// <param name="id">Comment identity.</param>
      /// <param name="body">End user comment text.</param>
      /// <param name="author">Initials or similar.</param>
      /// <param name="createdAt">A date and time timestamp.</param>
      /// <param name="resolved">Means comment was addressed.</param>
      /// <param name="start">
      /// The starting position in the text box of what was selected.
      /// </param>
      /// <param name="length">The total length or size of the comment.</param>
      /// <param name="birthSequence">
      /// Monotonic creation marker used by measured comment lanes to preserve
      /// stable visual order when multiple comments share one row.
      /// </param>
      public DraftComment(DraftCommentId id, string body,
         string author, DateTime createdAt,
         bool resolved, int start, int length,
         int birthSequence = 0) : base(id)
      {
         // Start and length are only checked for being negative. End is not compared with the text
         // length here, so an anchor past the text end is accepted.
         if (start < 0)
         {
            throw new ArgumentOutOfRangeException(
               nameof(start), start, "Comment start must be ≥ 0.");
         }

         // A length of zero is allowed, so a comment can mark a single spot; then End equals
         // Start.
         if (length < 0)
         {
            throw new ArgumentOutOfRangeException(
               nameof(length), length, "Comment length must be ≥ 0.");
         }

         // Body and Author are stored as given, with no null check. The short constructor always
         // passes an empty author.
         Body = body;
         Author = author;
         CreatedAt = createdAt;
         Resolved = resolved;
         Start = start;
         Length = length;
         BirthSequence = birthSequence;
      }

      /// <summary>
      /// Constructor for the draft comment.
      /// </summary>
      /// <param name="body">End user comment text.</param>
      /// <param name="createdAt">A date and time timestamp.</param>
      /// <param name="start">
      /// The starting position in the text box of what was selected.
      /// </param>
      /// <param name="length">The total length or size of the comment.</param>
      /// <param name="birthSequence">
      /// Monotonic creation marker used by measured comment lanes to preserve
      /// stable visual order when multiple comments share one row.
      /// </param>
      public DraftComment(string body, DateTime createdAt,
         int start, int length,
         int birthSequence = 0) : this(DraftCommentId.New(), body,
         string.Empty, createdAt, false, start, length, birthSequence)
      { }

      /// <summary>
      /// Comment text.
      /// </summary>
      public string Body { get; set; }
      /// <summary>
      /// Initials or similar.
      /// </summary>
      public string Author { get; set; }
      /// <summary>
      /// Date time timestamp.
      /// </summary>
      public DateTime CreatedAt { get; set; }
      /// <summary>
      /// True when handled.
      /// </summary>
      public bool Resolved { get; set; }
      /// <summary>
      /// Starting charater number of what the comment is referring to.
      /// </summary>
      public int Start { get; set; }
      /// <summary>
      /// Total length (in characters) of what the comment is referring to.
      /// </summary>
      public int Length { get; set; }

      /// <summary>
      /// Monotonic creation marker. Measured comment lanes use this to keep
      /// same-row comments in a stable visual order across rebuilds.
      /// </summary>
      public int BirthSequence { get; }

      /// <summary>
      /// End of comment based on its start and length.
      /// </summary>
      public int End => Start + Length;

      /// <summary>
      /// The clone gets a new id but keeps BirthSequence, so copies stay in the same visual order
      /// as their sources.
      /// </summary>
      public DraftComment CloneDeep() => new(DraftCommentId.New(), Body,
         Author, CreatedAt, Resolved, Start, Length, BirthSequence);

      /// <summary>
      /// Returns a copy with a different birth sequence. Used by material
      /// replay to assign a monotonic position in the replayed list.
      /// </summary>
      public DraftComment WithBirthSequence(int birthSequence) =>
         new(Id, Body, Author, CreatedAt, Resolved, Start, Length,
            birthSequence);
   }
}
