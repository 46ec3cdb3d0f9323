/*
 * Removes a chosen set of annotations from an annotated text and can put them back. Admission
 * looks up each requested id in the current annotations, recording the annotation and its
 * position; ids not found are skipped, and with none found the command has no work. Execute
 * remembers the text and removes the recorded annotations, and undo restores them only if the text
 * is still identical.
 */
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.Text.Annotations;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;

namespace Elvoro.Commands.AppDomain.Library.Tags;

/// <summary>
/// Removes the given draft text annotations.
/// Restores removed annotations on undo when the target text is unchanged from execute.
/// </summary>
public sealed class ScrubDraftAnnotationsCommand : Command
{
    private System.Func<IAnnotatedText> _resolveTarget;

    private IReadOnlyList<AnnotationId> _annotationIds;

    [CreationOwned]
    private readonly List<(TextAnnotation Annotation, int Index)> _removed;

    private string _textAtScrub;

    public ScrubDraftAnnotationsCommand(
        System.Func<IAnnotatedText> resolveTarget,
        IReadOnlyList<AnnotationId> annotationIds)
    {
        _resolveTarget = resolveTarget;
        _annotationIds = annotationIds;
        _removed = [];
        _textAtScrub = string.Empty;
    }

    protected override Command CreateShadowCommand()
    {
        var targetClone = _resolveTarget().CloneAnnotatedText();
        return new ScrubDraftAnnotationsCommand(() => targetClone, _annotationIds);
    }

    protected override void ValidateAdmission()
    {
        var annotations = _resolveTarget().Annotations;
        // Cleared first so a repeated admission does not stack entries from an earlier pass.
        _removed.Clear();
        foreach (var id in _annotationIds)
        {
            var annotation = annotations.Items.FirstOrDefault(candidate => candidate.Id.Equals(id));
            if (annotation is null)
            {
                continue;
            }

            _removed.Add((annotation, annotations.IndexOf(annotation)));
        }
    }

    protected override bool HasWork() => _removed.Count > 0;

    protected override void DoExecute()
    {
        var target = _resolveTarget();
        _textAtScrub = target.Text;
        var annotations = target.Annotations;
        foreach (var (annotation, _) in _removed)
        {
            annotations.Remove(annotation);
        }
    }

    protected override void DoUndo()
    {
        var target = _resolveTarget();
        if (target.Text != _textAtScrub)
        {
            return;
        }

        var annotations = target.Annotations;
        // Reinserting in ascending original index, clamped to the current count, rebuilds the old
        // order: entries removed from positions 1 and 3 of five go back to 1, then 3.
        foreach (var (annotation, index) in _removed.OrderBy(entry => entry.Index))
        {
            annotations.Insert(System.Math.Min(index, annotations.Items.Count), annotation);
        }
    }
}
