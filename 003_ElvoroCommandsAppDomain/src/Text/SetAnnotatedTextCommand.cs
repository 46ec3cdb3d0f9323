/*
 * Undoable replacement of an annotated text's content together with the positions of its
 * annotations and format spans. ValidateAdmission snapshots the current text and the Id, start and
 * length of every annotation and format. HasWork compares against that snapshot, DoExecute writes
 * the new text and then any supplied anchors, and DoUndo writes the snapshot back through the same
 * helpers. Paragraph-kind formats are not placed at the anchor's bounds; they are snapped to the
 * paragraph around the anchor's start, both when checking for work and when applying.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.Text.Annotations;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Support.Exceptions;
using Elvoro.Core.Text;
using Elvoro.VisualCore.Text;
using Elvoro.AppDomain.Text.Formatting;

namespace Elvoro.Commands.AppDomain.Text;

/// <summary>
/// Not sealed, so subclasses can read the requested values through the protected properties and
/// reuse ChangesCanonicalFormatBounds.
/// </summary>
public class SetAnnotatedTextCommand : Command
{
   private Func<IAnnotatedText> resolve;
   private string newText;
   /// <summary>
   /// Null means annotation positions are left untouched on execute, but undo still restores all of
   /// them from the snapshot.
   /// </summary>
   private IReadOnlyList<TextAnnotationAnchor>? newAnchors;
   private IReadOnlyList<FormatSpanAnchor>? newFormatAnchors;
   /// <summary>
   /// Set by ValidateAdmission. HasWork and DoUndo read these three fields, so they depend on
   /// admission having run.
   /// </summary>
   private string _originalText;
   private List<TextAnnotationAnchor> _originalAnchors;
   private List<FormatSpanAnchor> _originalFormatAnchors;

   public SetAnnotatedTextCommand(
      Func<IAnnotatedText> resolve,
      string newText,
      IReadOnlyList<TextAnnotationAnchor>? newAnchors = null,
      IReadOnlyList<FormatSpanAnchor>? newFormatAnchors = null)
   {
      this.resolve = resolve;
      this.newText = newText;
      this.newAnchors = newAnchors;
      this.newFormatAnchors = newFormatAnchors;
      _originalText = string.Empty;
      _originalAnchors = new List<TextAnnotationAnchor>();
      _originalFormatAnchors = new List<FormatSpanAnchor>();
   }

   protected string NewText => newText;
   protected IReadOnlyList<TextAnnotationAnchor>? NewAnchors => newAnchors;
   protected IReadOnlyList<FormatSpanAnchor>? NewFormatAnchors => newFormatAnchors;

   /// <summary>
   /// Wraps a fixed target in a resolver that always returns it.
   /// </summary>
   public SetAnnotatedTextCommand(
      IAnnotatedText target,
      string newText,
      IReadOnlyList<TextAnnotationAnchor>? newAnchors = null,
      IReadOnlyList<FormatSpanAnchor>? newFormatAnchors = null)
      : this(() => target, newText, newAnchors, newFormatAnchors)
   {
   }

   protected override void ValidateResolution()
   {
      base.ValidateResolution();
      // The result is discarded; if the resolver throws, the failure happens during resolution.
      resolve();
   }

   protected override void ValidateAdmission()
   {
      base.ValidateAdmission();

      var target = resolve();
      _originalText = target.Text;
      // Copies the positions into new anchor objects, so later edits to the annotations do not
      // alter the snapshot.
      _originalAnchors = target.Annotations.Items
         .Select(annotation => new TextAnnotationAnchor(annotation.Id, annotation.Start, annotation.Length))
         .ToList();
      _originalFormatAnchors = target.Formats.Items
         .Select(format => new FormatSpanAnchor(format.Id, format.Start, format.Length))
         .ToList();
   }

   protected override bool HasWork()
   {
      // Ordinal comparison, so any change of characters, including case, counts as work.
      if (!string.Equals(_originalText, newText, StringComparison.Ordinal))
         return true;

      // An anchor counts only when a snapshotted annotation with the same Id has an unequal
      // anchor. Anchors for Ids that are not in the snapshot never make the command run.
      if (newAnchors != null &&
          newAnchors.Any(anchor =>
             _originalAnchors.Any(original => original.AnnotationId == anchor.AnnotationId && original != anchor)))
         return true;

      // Formats are checked against the resolved target rather than the snapshot, using the bounds
      // they would actually receive.
      return newFormatAnchors != null && ChangesCanonicalFormatBounds(resolve(), newFormatAnchors);
   }

   protected bool ChangesCanonicalFormatBounds(IAnnotatedText target, IReadOnlyList<FormatSpanAnchor> anchors)
   {
      return anchors.Any(anchor => target.Formats.Items.Any(format =>
         format.Id == anchor.Id && ChangesCanonicalBounds(newText, format, anchor)));
   }

   private static bool ChangesCanonicalBounds(string newText, FormatSpan format, FormatSpanAnchor anchor)
   {
      if (!FormatKinds.IsParagraph(format.Kind))
         return format.Start != anchor.Start || format.Length != anchor.Length;

      // Paragraph formats ignore the anchor's length. The start is clamped into the new text, so
      // 50 becomes 20 for a 20-character text, and the span becomes the paragraph that
      // FormatRangeMath finds around that point.
      var draggedBoundary = Math.Clamp(anchor.Start, 0, newText.Length);
      var start = FormatRangeMath.ParagraphStart(newText, draggedBoundary);
      var length = FormatRangeMath.ParagraphEnd(newText, start) - start;
      return format.Start != start || format.Length != length;
   }

   protected override Command? CreateShadowCommand()
   {
      var shadowText = resolve().CloneAnnotatedText();
      return new SetAnnotatedTextCommand(() => shadowText, newText, newAnchors, newFormatAnchors);
   }

   protected override void DoExecute()
   {
      var target = resolve();
      // The text is set before the anchors because paragraph formats are snapped against
      // target.Text, which must already hold the new text.
      target.Text = newText;
      if (newAnchors != null)
         ApplyAnnotationAnchors(target, newAnchors);
      if (newFormatAnchors != null)
         ApplyFormatAnchors(target, newFormatAnchors);
   }

   protected override void PrepareUndo()
   {
      base.PrepareUndo();
      resolve();
   }

   protected override void DoUndo()
   {
      var target = resolve();
      target.Text = _originalText;
      // Undo reapplies every snapshotted anchor, and paragraph formats are snapped again against
      // the restored text.
      ApplyAnnotationAnchors(target, _originalAnchors);
      ApplyFormatAnchors(target, _originalFormatAnchors);
   }

   private static void ApplyAnnotationAnchors(IAnnotatedText target, IReadOnlyList<TextAnnotationAnchor> anchors)
   {
      foreach (var anchor in anchors)
      {
         // An anchor whose Id matches no annotation is skipped without error. If several anchors
         // share an Id, the last one wins.
         var annotation = target.Annotations.Items.FirstOrDefault(candidate => candidate.Id == anchor.AnnotationId);
         if (annotation == null)
            continue;
         annotation.Start = anchor.Start;
         annotation.Length = anchor.Length;
      }
   }

   private static void ApplyFormatAnchors(IAnnotatedText target, IReadOnlyList<FormatSpanAnchor> anchors)
   {
      foreach (var anchor in anchors)
      {
         var format = target.Formats.Items.FirstOrDefault(candidate => candidate.Id == anchor.Id);
         if (format == null)
            continue;
         if (FormatKinds.IsParagraph(format.Kind))
         {
            var draggedBoundary = Math.Clamp(anchor.Start, 0, target.Text.Length);
            var start = FormatRangeMath.ParagraphStart(target.Text, draggedBoundary);
            format.Start = start;
            format.Length = FormatRangeMath.ParagraphEnd(target.Text, start) - start;
            continue;
         }

         format.Start = anchor.Start;
         format.Length = anchor.Length;
      }
   }
}
