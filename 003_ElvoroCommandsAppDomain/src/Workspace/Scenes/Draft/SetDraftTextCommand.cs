/*
 * Replaces a scene draft's text together with its annotation, comment and format anchors. Text,
 * annotation anchors and format anchors go through the base annotated-text command; comment
 * anchors are handled here. Prior comment positions are captured at admission so undo can put them
 * back. Whether the text or any anchor layout changes is computed once against the resolved draft
 * and cached, then reused by HasWork and DescribeChanges.
 */
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Exceptions;
using Elvoro.Core.Structures.Tracks;
using Elvoro.AppDomain.Workspace.Items.Scenes.Draft;
using Elvoro.Commands.AppDomain.Text;
using Elvoro.AppDomain.Text.Annotations;
using Elvoro.AppDomain.Text.Formatting;

namespace Elvoro.Commands.AppDomain.Workspace.Scenes.Draft;

/// <summary>
/// Replaces the scene draft text and metadata subtracks as one undoable transaction.
/// </summary>
public class SetDraftTextCommand : SetAnnotatedTextCommand
{
    private readonly Func<Elvoro.AppDomain.Workspace.Items.Scenes.Data.SceneData> _resolveScene;
    private readonly IReadOnlyList<DraftCommentAnchor>? _newCommentAnchors;
    /// <summary>
    /// Holds each comment's id, start and length as taken at admission. It stays empty if admission
    /// never ran, so undo then moves no comments.
    /// </summary>
    private List<DraftCommentAnchor> _originalCommentAnchors = [];
    /// <summary>
    /// Once set, the three change flags stay fixed for the command's lifetime, so they describe the
    /// draft as it was first examined.
    /// </summary>
    private bool _changeDescriptionPrepared;
    private bool _changesDraftText;
    private bool _changesAnchorLayout;

    /// <param name="scene">Scene owner supplied by UI/domain command policy.</param>
    public SetDraftTextCommand(
        Elvoro.AppDomain.Workspace.Items.Scenes.Data.SceneData scene,
        string newText,
        IReadOnlyList<TextAnnotationAnchor>? newAnchors = null,
        IReadOnlyList<DraftCommentAnchor>? newCommentAnchors = null,
        IReadOnlyList<FormatSpanAnchor>? newFormatAnchors = null)
        : this(() => scene, newText, newAnchors, newCommentAnchors, newFormatAnchors)
    {
    }

    /// <summary>
    /// Creates a command with the new complete draft text and metadata subtracks.
    /// </summary>
    /// <remarks>
    /// Execution performs exactly one text mutation. Metadata state is read at execution time so
    /// undo/redo cannot restore stale subtrack data captured when the command was constructed.
    /// </remarks>
    public SetDraftTextCommand(
        Func<Elvoro.AppDomain.Workspace.Items.Scenes.Data.SceneData> resolveScene,
        string newText,
        IReadOnlyList<TextAnnotationAnchor>? newAnchors = null,
        IReadOnlyList<DraftCommentAnchor>? newCommentAnchors = null,
        IReadOnlyList<FormatSpanAnchor>? newFormatAnchors = null)
        : base(() => resolveScene().Draft, newText, newAnchors, newFormatAnchors)
    {
        // A null resolver is rejected only after the base constructor has run.
        _resolveScene = resolveScene ?? throw new ArgumentNullException(nameof(resolveScene));
        _newCommentAnchors = newCommentAnchors;
    }

    public override Elvoro.Core.CommandCore.Invalidation.ChangeSet DescribeChanges()
    {
        PrepareChangeDescription();
        List<Elvoro.Core.CommandCore.Invalidation.MutationClause> clauses = [];
        if (_changesDraftText)
        {
            clauses.Add(new Elvoro.Core.CommandCore.Invalidation.MutationClause(
                Elvoro.Core.CommandCore.Invalidation.EntityKinds.Scene,
                Elvoro.Core.CommandCore.Invalidation.ChangeAspects.Content));
        }

        if (_changesAnchorLayout)
        {
            clauses.Add(new Elvoro.Core.CommandCore.Invalidation.MutationClause(
                Elvoro.Core.CommandCore.Invalidation.EntityKinds.Annotation,
                Elvoro.Core.CommandCore.Invalidation.ChangeAspects.Layout));
        }

        // Example: unchanged text with one moved comment yields a single Annotation/Layout clause.
        // No text change and no layout change yields ChangeSet.None.
        return clauses.Count > 0
            ? Elvoro.Core.CommandCore.Invalidation.ChangeSet.Create(clauses)
            : Elvoro.Core.CommandCore.Invalidation.ChangeSet.None;
    }

    protected override void ValidateAdmission()
    {
        base.ValidateAdmission();
        // Captured after base admission and before any execution, so undo returns comments to
        // where they were before this command applied.
        _originalCommentAnchors = _resolveScene().Draft.Comments.Items
            .Select(comment => new DraftCommentAnchor(comment.Id, comment.Start, comment.Length))
            .ToList();
        PrepareChangeDescription();
    }

    protected override bool HasWork()
    {
        PrepareChangeDescription();
        return _changesDraftText || _changesAnchorLayout;
    }

    // The shadow validates against a detached draft, so it must preserve the full transaction.
    protected override Core.CommandCore.Command CreateShadowCommand()
    {
        Elvoro.AppDomain.Workspace.Items.Scenes.Data.SceneData clone = _resolveScene().CloneDeep();
        return new SetDraftTextCommand(() => clone, NewText, NewAnchors, _newCommentAnchors, NewFormatAnchors);
    }

    protected override void DoExecute()
    {
        base.DoExecute();
        // Comment anchors move only after the base text mutation. A null list leaves comments
        // where they are.
        if (_newCommentAnchors is not null)
            ApplyCommentAnchors(_resolveScene().Draft, _newCommentAnchors);
    }

    protected override void DoUndo()
    {
        base.DoUndo();
        // Restores the snapshot unconditionally, even when no new comment anchors were given.
        ApplyCommentAnchors(_resolveScene().Draft, _originalCommentAnchors);
    }

    private void PrepareChangeDescription()
    {
        if (_changeDescriptionPrepared)
            return;

        Elvoro.AppDomain.Workspace.Items.Scenes.Draft.SceneDraft draft = _resolveScene().Draft;
        // Uses an ordinal comparison, so text that differs only by culture-equivalent characters
        // still counts as a change.
        _changesDraftText = !string.Equals(draft.Text, NewText, StringComparison.Ordinal);
        // Only anchors whose id matches an existing annotation count. Example: annotation 7 at
        // start 10, length 5, paired with a new anchor at start 12, marks a layout change. A null
        // list gives false through the == true test.
        bool annotationLayoutChanged = NewAnchors?.Any(anchor => draft.Annotations.Items.Any(annotation =>
            annotation.Id == anchor.AnnotationId
            && (annotation.Start != anchor.Start || annotation.Length != anchor.Length))) == true;
        bool commentLayoutChanged = _newCommentAnchors?.Any(anchor => draft.Comments.Items.Any(comment =>
            comment.Id == anchor.CommentId
            && (comment.Start != anchor.Start || comment.Length != anchor.Length))) == true;
        // Format bounds are checked by ChangesCanonicalFormatBounds, and only when new format
        // anchors are supplied.
        bool formatLayoutChanged = NewFormatAnchors is not null && ChangesCanonicalFormatBounds(draft, NewFormatAnchors);
        _changesAnchorLayout = annotationLayoutChanged || commentLayoutChanged || formatLayoutChanged;
        _changeDescriptionPrepared = true;
    }

    private static void ApplyCommentAnchors(SceneDraft draft, IReadOnlyList<DraftCommentAnchor> anchors)
    {
        foreach (DraftCommentAnchor anchor in anchors)
        {
            // Anchors that name no current comment are skipped. With duplicate ids, only the first
            // matching comment is moved.
            DraftComment? comment = draft.Comments.Items.FirstOrDefault(candidate => candidate.Id == anchor.CommentId);
            if (comment is not null)
            {
                comment.Start = anchor.Start;
                comment.Length = anchor.Length;
            }
        }
    }

    private IAnnotatedText Draft() => _resolveScene().Draft;

}
