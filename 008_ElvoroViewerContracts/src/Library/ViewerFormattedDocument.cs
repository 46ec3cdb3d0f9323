/*
 * Immutable data records describing a viewer document: its text with formatting runs, tag or note
 * annotations and draft comments, each placed by a start and length, alongside per-scene reading
 * metadata.
 */
using Elvoro.Viewer.Contracts.Workspace;

namespace Elvoro.Viewer.Contracts.Library;

/// <summary>
/// Comments defaults to null when omitted, so readers must treat its absence separately from an
/// empty array.
/// </summary>
public sealed record ViewerFormattedDocument(
    string DocumentId,
    Guid SceneId,
    ViewerDocumentKind Kind,
    int Order,
    string Title,
    string Text,
    ViewerFormatRun[] Runs,
    ViewerTextAnnotation[] Annotations,
    ViewerDraftComment[]? Comments = null);

public sealed record ViewerFormatRun(
    ViewerFormatKind Kind,
    int Start,
    int Length,
    int IndentLevel,
    string ColorHex);

public sealed record ViewerTextAnnotation(
    Guid? TagId,
    int Start,
    int Length,
    Guid? NoteId = null);

public sealed record ViewerDraftComment(
    string Body,
    int Start,
    int Length,
    bool Resolved);

/// <summary>
/// MarkerIds likewise defaults to null rather than an empty array.
/// </summary>
public sealed record ViewerSceneReadMetadata(
    Guid SceneId,
    Guid? PovTagId,
    bool OnScreen,
    ViewerSceneStatus Status,
    string? Notes,
    ViewerConsequence[] Consequences,
    Guid[] AttachedNoteIds,
    Guid[]? MarkerIds = null);
