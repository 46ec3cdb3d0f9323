using System.Collections.Generic;
using Elvoro.AppDomain.Text.Annotations;
using Elvoro.AppDomain.Text.Formatting;
using Elvoro.AppDomain.Workspace.Items.Scenes.Draft;
using Elvoro.Core.Ids;

namespace Elvoro.AvaloniaUI.Text.Editor;

/// <summary>
/// What a single edit commit tells the host about the anchors it touched.
/// Partitions are by owning domain aggregate — the editor's only reason to caring which list an
/// anchor lands in is dispatch, so dispatch on them:
/// <list type="bullet">
///   <item><description><see cref="AnnotationAnchors"/>, <see cref="FormatAnchors"/>,
///         <see cref="DiedAnnotationIds"/>, <see cref="DiedFormatIds"/> → push via
///         <c>SceneTextDocument.SetLiveSpans</c>. The host buffers the push and flushes through a
///         <c>SpanCheckpointCommand</c>; the Chronicle's Edit chapter navigates it like any other
///         checkpoint, and undo/redo still share the same global stack.</description></item>
///   <item><description><see cref="CommentAnchors"/>, <see cref="DiedCommentIds"/> →
///         no-op on the editor side. Both the create commit and the comment's lifecycle
///         commands own that state; the editor's job stops at providing the anchor.</description></item>
/// </list>
/// </summary>
public sealed record CommitReadout(
    IReadOnlyList<TextAnnotationAnchor> AnnotationAnchors,
    IReadOnlyList<FormatSpanAnchor>     FormatAnchors,
    IReadOnlyList<DraftCommentAnchor>   CommentAnchors,
    IReadOnlyList<AnnotationId>         DiedAnnotationIds,
    IReadOnlyList<FormatSpanId>         DiedFormatIds,
    IReadOnlyList<DraftCommentId>       DiedCommentIds);
