using System;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.BaseClasses;
using Elvoro.Core.Support.Interfaces.BaseProperties;

namespace Elvoro.AppDomain.Text.Annotations;

/// <summary>
/// A prose span mapped to a library tag (a character or thread): a *mention*
/// when <see cref="TargetTagId"/> is null, or one ordered endpoint of a *relationship* (dialog) when it
/// is set — the same tag type, one annotation per endpoint. An optional <see cref="Role"/> (a
/// lit-critical thread function) may be attached — it is *never* derived from list position.
/// </summary>
public sealed class TextAnnotation : Identity<TextAnnotation, AnnotationId>, IDeepCloneable<TextAnnotation>, ISoftLinkEntity
{
   /// <summary>
   /// Construction enforces exactly one of tag or note, and a note annotation may carry no target
   /// or role.
   /// </summary>
   public TextAnnotation( AnnotationId id, TagId? tagId, TagId? targetTagId, ThreadRole? role, int start,
      int length, int birthSequence = 0, BackgroundNoteId? noteId = null, string comment = "" ) : base( id )
   {
      if ( start < 0 ) throw new ArgumentOutOfRangeException( nameof( start ), start, "Annotation start must be ≥ 0." );
      if ( length < 0 ) throw new ArgumentOutOfRangeException( nameof( length ), length, "Annotation length must be ≥ 0." );
      // Fails both when neither and when both are supplied.
      if ( tagId.HasValue == noteId.HasValue )
         throw new ArgumentException( "A TextAnnotation must target exactly one of TagId or NoteId." );
      if ( noteId.HasValue && ( targetTagId.HasValue || role.HasValue ) )
         throw new ArgumentException( "A background-note annotation is presence-only — it carries no relationship or role." );
      // An empty string means no comment; null is rejected so Comment never needs a null check.
      ArgumentNullException.ThrowIfNull( comment );

      TagId = tagId;
      NoteId = noteId;
      TargetTagId = targetTagId;
      Role = role;
      Start = start;
      Length = length;
      BirthSequence = birthSequence;
      Comment = comment;
   }

   /// <summary>
   /// The optional author note hanging off this span. Empty = none.
   /// </summary>
   public string Comment { get; set; } = "";

   /// <summary>
   /// Convenience for a mention annotation — the common case. A relationship (dialog) annotation sets
   /// <see cref="TargetTagId"/> instead.
   /// </summary>
   public TextAnnotation( TagId tagId, int start, int length, int birthSequence = 0 )
      : this( AnnotationId.New(), tagId, null, null, start, length, birthSequence )
   {}

   /// <summary>Convenience for a background-note annotation.</summary>
   public TextAnnotation( BackgroundNoteId noteId, int start, int length, int birthSequence = 0 )
      : this( AnnotationId.New(), null, null, null, start, length, birthSequence, noteId )
   {}

   /// <summary>The library tag this span mentions — one relationship endpoint — or null for a note annotation.</summary>
   public TagId? TagId { get; set; }

   /// <summary>The background note this span mention-links to, or null — mutually
   /// exclusive with <see cref="TagId"/>, presence-only (<see cref="TargetTagId"/>/<see cref="Role"/> stay null).</summary>
   public BackgroundNoteId? NoteId { get; set; }

   /// <summary>
   /// The other endpoint's tag for a relationship annotation, or null for a mention. Always the same
   /// tag type as <see cref="TagId"/>: a character–character relationship or a thread–thread link.
   /// A character↔thread connection is a mention of one plus an on-stage link — not a relationship.
   /// </summary>
   public TagId? TargetTagId { get; set; }

   /// <summary>
   /// The lit-critical role; meaningful only on a thread tag's (the hub's) annotation.
   /// Never derived from position.
   /// </summary>
   public ThreadRole? Role { get; set; }

   /// <summary>Caret offset of the mention start.</summary>
   public int Start { get; set; }

   /// <summary>Length in characters; zero-width for a point / on-stage-only annotation.</summary>
   public int Length { get; set; }

   /// <summary>
   /// Creation order among spans that currently cover the same character. Resolution authors from
   /// the highest value; persistence preserves the value verbatim.
   /// </summary>
   public int BirthSequence { get; }

   /// <summary>Exclusive end offset — Start + Length — read‑only convenience.</summary>
   public int End => Start + Length;

   /// <summary>True for a two-endpoint (dialog) annotation.</summary>
   public bool IsRelational => TargetTagId.HasValue;

   /// <summary>True for a note mention link (rather than a tag mention).</summary>
   public bool IsNoteMention => NoteId.HasValue;

   /// <summary>Returns a duplicate with a new id and the same targets, range and comment.</summary>
   public TextAnnotation CloneDeep() =>
      new( AnnotationId.New(), TagId, TargetTagId, Role, Start, Length, BirthSequence, NoteId, Comment );

   /// <summary>
   /// Keeps Id, unlike CloneDeep, so stored anchors still resolve after restamping the birth
   /// sequence.
   /// </summary>
   public TextAnnotation WithBirthSequence( int birthSequence ) =>
      new( Id, TagId, TargetTagId, Role, Start, Length, birthSequence, NoteId, Comment );
}

/// <summary>
/// A read-only request to mutate a resolved range. The annotation model performs no editing policy.
/// </summary>
public readonly record struct TextAnnotationAnchor( AnnotationId AnnotationId, int Start, int Length );
