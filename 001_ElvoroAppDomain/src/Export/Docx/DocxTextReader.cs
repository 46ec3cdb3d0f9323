using System.IO.Packaging;
using Elvoro.VisualCore.Text;

namespace Elvoro.AppDomain.Export.Docx;

/// <summary>
///   Neutral read-side representation of a body paragraph: its plain text, the character formatting
///   recovered from its runs, and — when the paragraph was styled <c>ElvoroTitle</c>/
///   <c>ElvoroSubtitle</c> (what the writer wrote for headings) — the <see cref="FormatKind"/> that was
///   lost. <c>null</c> <see cref="HeadingKind"/> is an ordinary text paragraph.
/// </summary>
internal sealed record DocxReadParagraph(
   string Text,
   IReadOnlyList<FormatRun> Runs,
   FormatKind? HeadingKind );

/// <summary>Neutral read-side representation of a whole document's body.</summary>
internal sealed record DocxReadBody(
   IReadOnlyList<DocxReadParagraph> Paragraphs,
   int SkippedTableCount )
{
   /// <summary>
   /// Shared instance for a body with no paragraphs and no skipped tables; the record is immutable,
   /// so every caller can reuse it.
   /// </summary>
   public static DocxReadBody Empty { get; } =
      new( Array.Empty<DocxReadParagraph>(), 0 );
}
