/*
 * Sets the text of a background note's draft through the shared annotated-text base command. It
 * adds handling for comment positions, which the base constructor does not receive. Comment
 * positions are captured at admission for undo, and new ones are applied after the base executes.
 * Whether the command changes text, anchor layout, both or neither is computed once and cached.
 * That cached result drives both HasWork and the change set reported for invalidation.
 */
namespace Elvoro.Commands.AppDomain.Library.Background;

using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.Library.Background;
using Elvoro.AppDomain.Text.Annotations;
using Elvoro.AppDomain.Workspace.Items.Scenes.Draft;
using Elvoro.Commands.AppDomain.Text;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;

public class SetBackgroundNoteDraftTextCommand : SetAnnotatedTextCommand
{
    private readonly Func<BackgroundNote> _resolveNote;
    /// <summary>
    /// Optional new comment positions. When this is null, execute leaves comment positions as the
    /// base left them.
    /// </summary>
    private readonly IReadOnlyList<DraftCommentAnchor>? _newCommentAnchors;
    /// <summary>
    /// Start and length of every comment, copied at admission. Undo writes these back.
    /// </summary>
    private List<DraftCommentAnchor>? _originalCommentAnchors;
    /// <summary>
    /// Makes PrepareChangeDescription compute the flags only once, against the draft as it was at
    /// the first call.
    /// </summary>
    private bool _changeDescriptionPrepared;
    private bool _changesDraftText;
    private bool _changesAnchorLayout;

    public SetBackgroundNoteDraftTextCommand(
        Func<BackgroundNote> resolveNote,
        string newText,
        IReadOnlyList<TextAnnotationAnchor>? newAnchors = null,
        IReadOnlyList<DraftCommentAnchor>? newCommentAnchors = null,
        IReadOnlyList<Elvoro.AppDomain.Text.Formatting.FormatSpanAnchor>? newFormatAnchors = null)
        : base(() => resolveNote().Draft, newText, newAnchors, newFormatAnchors)
    {
        _resolveNote = resolveNote;
        _newCommentAnchors = newCommentAnchors;
    }

    public SetBackgroundNoteDraftTextCommand(
        BackgroundNote note,
        string newText,
        IReadOnlyList<TextAnnotationAnchor>? newAnchors = null,
        IReadOnlyList<DraftCommentAnchor>? newCommentAnchors = null,
        IReadOnlyList<Elvoro.AppDomain.Text.Formatting.FormatSpanAnchor>? newFormatAnchors = null)
        : this(() => note, newText, newAnchors, newCommentAnchors, newFormatAnchors)
    {
    }

    public override ChangeSet DescribeChanges()
    {
        // The flags are cached, so after execution this still reports the change rather than
        // comparing against the already-updated draft.
        PrepareChangeDescription();

        var clauses = new List<MutationClause>();
        if (_changesDraftText)
        {
            clauses.Add(new MutationClause(
                EntityKinds.BackgroundNote,
                ChangeAspects.DraftText));
        }

        if (_changesAnchorLayout)
        {
            clauses.Add(new MutationClause(
                EntityKinds.BackgroundNote,
                ChangeAspects.Layout));
        }

        // If neither text nor layout changes, ChangeSet.None is returned.
        return clauses.Count == 0
            ? ChangeSet.None
            : ChangeSet.Create(clauses);
    }

    protected override void ValidateAdmission()
    {
        base.ValidateAdmission();
        // Positions are copied into new anchor records instead of keeping the comment objects.
        // Later edits to the comments therefore do not alter the undo data.
        _originalCommentAnchors = _resolveNote().Draft.Comments.Items
            .Select(comment => new DraftCommentAnchor(comment.Id, comment.Start, comment.Length))
            .ToList();
        // Called at admission so the flags are fixed against the draft before any change is made.
        PrepareChangeDescription();
    }

    protected override bool HasWork()
    {
        PrepareChangeDescription();
        return _changesDraftText || _changesAnchorLayout;
    }

    protected override Command CreateShadowCommand()
    {
        var note = _resolveNote().CloneDeep();
        return new SetBackgroundNoteDraftTextCommand(
            () => note,
            NewText,
            NewAnchors,
            _newCommentAnchors,
            NewFormatAnchors);
    }

    protected override void DoExecute()
    {
        base.DoExecute();
        // Comment anchors are written after the base call, so they are the last positions set on
        // the comments during execute.
        if (_newCommentAnchors != null)
        {
            ApplyCommentAnchors(_resolveNote().Draft, _newCommentAnchors);
        }
    }

    protected override void DoUndo()
    {
        base.DoUndo();
        // Restores every comment position captured at admission. The null-forgiving operator
        // depends on ValidateAdmission having run before undo.
        ApplyCommentAnchors(_resolveNote().Draft, _originalCommentAnchors!);
    }

    private void PrepareChangeDescription()
    {
        if (_changeDescriptionPrepared)
        {
            return;
        }

        var draft = _resolveNote().Draft;
        _changesDraftText = !string.Equals(draft.Text, NewText, StringComparison.Ordinal);

        // An annotation counts as moved only when an anchor names an existing annotation with a
        // different start or length. Anchors with unknown ids are ignored. Example: an annotation
        // at start 4, length 3 with an anchor of (4, 5) sets the flag. Comparing with true turns a
        // null anchor list into false.
        var annotationLayoutChanged = NewAnchors?.Any(anchor =>
            draft.Annotations.Items.Any(annotation =>
                annotation.Id == anchor.AnnotationId
                && (annotation.Start != anchor.Start || annotation.Length != anchor.Length))) == true;

        var commentLayoutChanged = _newCommentAnchors?.Any(anchor =>
            draft.Comments.Items.Any(comment =>
                comment.Id == anchor.CommentId
                && (comment.Start != anchor.Start || comment.Length != anchor.Length))) == true;
        // Format spans are judged by the base's canonical-bounds check rather than by comparing
        // fields here.
        var formatLayoutChanged = NewFormatAnchors != null
                                  && ChangesCanonicalFormatBounds(draft, NewFormatAnchors);

        _changesAnchorLayout = annotationLayoutChanged || commentLayoutChanged || formatLayoutChanged;
        _changeDescriptionPrepared = true;
    }

    private static void ApplyCommentAnchors(BackgroundNoteDraft draft, IReadOnlyList<DraftCommentAnchor> anchors)
    {
        foreach (var anchor in anchors)
        {
            // Anchors whose comment id is not in the draft are skipped.
            var comment = draft.Comments.Items.FirstOrDefault(candidate => candidate.Id == anchor.CommentId);
            if (comment != null)
            {
                comment.Start = anchor.Start;
                comment.Length = anchor.Length;
            }
        }
    }

    private IAnnotatedText DraftTarget()
        => _resolveNote().Draft;
}
