/*
 * Describes a hover text range with optional tag and note ids.
 */
using System.Collections.Immutable;

namespace Elvoro.VisualCore.Text;

public sealed record AnnotationHoverSpan(int Start, int Length, Guid? TagId, Guid? NoteId = null);
