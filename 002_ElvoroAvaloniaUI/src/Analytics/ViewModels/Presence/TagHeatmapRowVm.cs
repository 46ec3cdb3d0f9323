/*
 * Holds one immutable heatmap row for a tag or note subject: its per-column counts and the total
 * computed once at construction.
 */
using System;
using System.Linq;
using Elvoro.Core.Ids;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels.Presence;

public sealed class TagHeatmapRowVm
{
    public TagHeatmapRowVm(Guid subjectId, TagId? tagId, string tagName, string colorHex, int[] columnCounts, int presentColumnCount)
    {
        SubjectId = subjectId;
        TagId = tagId;
        TagName = tagName;
        ColorHex = colorHex;
        ColumnCounts = columnCounts;
        PresentColumnCount = presentColumnCount;
        // Sums every column, so [0,2,1] gives 3, regardless of the presentColumnCount passed in.
        TotalBeatCount = columnCounts.Sum();
    }

    public Guid SubjectId { get; }

    public TagId? TagId { get; }

    public string TagName { get; }

    public string ColorHex { get; }

    public int[] ColumnCounts { get; }

    public int PresentColumnCount { get; }

    public int TotalBeatCount { get; }
}
