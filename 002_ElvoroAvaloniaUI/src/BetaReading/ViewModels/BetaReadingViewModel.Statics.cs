/*
 * Holds the section-wide static values that other parts of the view model read: comparers and
 * change interests, the groups page's tab list, path separators, a debounce delay, and a record
 * that bundles an author overlay with its chart data.
 */
using System;
using System.Collections.Generic;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;
using Elvoro.AvaloniaUI.Shell;
using Elvoro.Core.CommandCore.Invalidation;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

// The shared statics and the author-overlay record of the section, which the other pieces read. They stood in
// BetaReadingViewModel.19.cs, a piece of another design that stays out of the build.
public partial class BetaReadingViewModel : NavigableSectionViewModel
{
    private static readonly IEqualityComparer<(string, string)> OrphanLabelComparer = new OrphanLabelEqualityComparer();
    private static readonly MutationInterest TimelineNamingInterest = new(EntityKinds.Timeline, ChangeAspects.Metadata);
    private static readonly MutationInterest ReaderQuestionInterest = new(EntityKinds.BetaFeedback, ChangeAspects.Content);

    /// <summary>
    /// Built once and shared by every instance; each tab pairs a key, a label and a one-line
    /// description.
    /// </summary>
    public static IReadOnlyList<BetaGroupsPageTab> GroupsPageTabs { get; } =
    [
        new BetaGroupsPageTab("page:organize", "Organize", "Your groups, their files, and what each one holds."),
        new BetaGroupsPageTab("page:compare", "Compare", "Read several groups' scores side by side.")
    ];

    private static readonly string[] CapturedStoryPathSeparators = ["/", " > "];
    /// <summary>
    /// A 400 ms quiet interval.
    /// </summary>
    private static readonly TimeSpan ReviewAnswerSyncDebounce = TimeSpan.FromMilliseconds(400);

    private sealed record AuthorOverlayBuild(
        BetaMetricAuthorOverlayVm Overlay,
        IReadOnlyList<LineDatumSpec>? AuthorPoints,
        BetaMetricWidestGapVm? WidestGap,
        IReadOnlyList<BetaMetricCurveLegendVm> ChartLegend)
    {
        /// <summary>
        /// An overlay with no author points, no widest gap and an empty legend.
        /// </summary>
        public static AuthorOverlayBuild Absent { get; } = new(BetaMetricAuthorOverlayVm.Absent, null, null, []);
    }
}
