/*
 * Holds the in-progress edit of one annotation's span: Enter records the original start and length
 * and seeds Start and End from them, SetSpan and ToggleActiveBoundary change the working values,
 * HasChanged compares against the originals, and Exit clears only IsActive, leaving the last
 * values in place.
 */
using Elvoro.Core.Ids;
using Elvoro.Core.Text;

namespace Elvoro.AvaloniaUI.Text.Editor;

public sealed class AnnotationSpanAdjustment
{
    public bool IsActive { get; private set; }

    public AnnotationId AnnotationId { get; private set; }

    public int OriginalStart { get; private set; }

    public int OriginalLength { get; private set; }

    public int Start { get; private set; }

    public int End { get; private set; }

    public SpanBoundaryKind ActiveBoundary { get; private set; } = SpanBoundaryKind.End;


    public void Enter(AnnotationId annotationId, int start, int length)
    {
        IsActive = true;
        AnnotationId = annotationId;
        OriginalStart = start;
        OriginalLength = length;
        Start = start;
        End = start + length;
        ActiveBoundary = SpanBoundaryKind.End;
    }

    public void ToggleActiveBoundary()
    {
        ActiveBoundary = ActiveBoundary == SpanBoundaryKind.End
            ? SpanBoundaryKind.Start
            : SpanBoundaryKind.End;
    }

    public void SetSpan(int start, int end)
    {
        Start = start;
        End = end;
    }

    /// <summary>
    /// E.g. entered at 10 with length 5, SetSpan(10, 15) reports false and SetSpan(8, 15) reports
    /// true.
    /// </summary>
    public bool HasChanged => Start != OriginalStart || End != OriginalStart + OriginalLength;

    public void Exit() => IsActive = false;
}
