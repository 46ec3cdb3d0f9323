/*
 * Record for one supplemental export block: kind, text, optional heading level, format runs and
 * comment snapshots.
 */
using Elvoro.AppDomain.Library;
using Elvoro.Core.Structures.Trees;
using Elvoro.VisualCore.Text;

namespace Elvoro.AppDomain.Export;

internal sealed record ExportSupplementalBlock(
    ExportSupplementalBlockKind Kind,
    string Text,
    int HeadingLevel = 0,
    IReadOnlyList<FormatRun>? Formats = null,
    IReadOnlyList<ExportDraftCommentSnapshot>? Comments = null);
