using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Elvoro.AppDomain.BetaReading;
using Elvoro.AppDomain.Project;
using Elvoro.AvaloniaUI.Mvvm;
using Elvoro.AvaloniaUI.Shell;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using FluentAvalonia.UI.Windowing;
using Elvoro.AvaloniaUI.Export;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

public partial class BetaReadingViewModel
{
    private void RebuildCompare(IReadOnlyList<FeedbackBucket> everyBucket)
    {
        var allFeedbackEntries = everyBucket.SelectMany(bucket => bucket.AllEntries).ToList();
        RebuildCompareChoices(allFeedbackEntries);

        // Read after RebuildCompareChoices so the ids reflect the reconciled picker, not the one
        // before this rebuild.
        var comparedTimelineIds = CompareTimelineChoices.Where(choice => choice.IsChecked).Select(choice => choice.StoryRouteId).ToHashSet();
        if (allFeedbackEntries.Count == 0)
        {
            // With no feedback at all, the slice picker is emptied and the grid cleared rather
            // than drawn with zero columns.
            RebuildCompareTimelineSliceChoices([], 0);
            SetCompare(null);
            return;
        }

        // A timeline left unchecked is left out of every count the compare grid draws.
        IReadOnlyList<FeedbackBucket> onComparedTimelines = NarrowBuckets(everyBucket, entry => comparedTimelineIds.Contains(entry.StoryRouteId));
        var checkedGroups = CompareGroupChoices.Where(choice => choice.IsChecked).ToList();
        var checkedTimelines = CompareTimelineChoices.Where(choice => choice.IsChecked).ToList();
        RebuildCompareTimelineSliceChoices(checkedTimelines, checkedGroups.Count);

        // A slice narrows only the metric bars; coverage still spans every compared timeline.
        var slicedTimelines = _compareTimelineSliceRouteId is { } sliceRouteId
            ? checkedTimelines.Where(timeline => timeline.StoryRouteId == sliceRouteId).ToList()
            : checkedTimelines;
        var columns = checkedGroups
            .Select(choice => (choice.Name, bucketsForGroup: BucketsForGroup(onComparedTimelines, choice.GroupId)))
            .ToList();
        // Groups with no aggregated feedback still feed BuildOrphanPlaces below but get no
        // coverage column and are left out of the column count.
        var populatedColumns = columns.Where(column => column.bucketsForGroup.Any(bucket => bucket.AggregateEntries.Count > 0)).ToList();
        var metricBars = BuildCompareMetricBars(onComparedTimelines, checkedGroups, slicedTimelines);
        var coverage = BuildCompareCoverage(populatedColumns, onComparedTimelines);

        SetCompare(new BetaCompareVm(metricBars, coverage, BuildOrphanPlaces(columns), populatedColumns.Count, checkedTimelines.Count));
    }

    /// <summary>
    /// Builds the slice picker — every checked timeline, or just one of them on its own — which only appears once
    /// there is more than one checked timeline to flip between. A slice the author picked is kept across rebuilds;
    /// otherwise the picker opens on the first choice, and marks *All timelines* as a default when the checked groups
    /// and timelines together would draw more bars than <see cref="DenseCompareBarLimit"/>.
    /// </summary>
    private void RebuildCompareTimelineSliceChoices(IReadOnlyList<BetaCompareTimelineChoice> checkedTimelines, int checkedGroupCount)
    {
        var availableSliceChoices = new List<BetaCompareTimelineSliceChoice>();
        if (checkedTimelines.Count > 1)
        {
            availableSliceChoices.Add(new BetaCompareTimelineSliceChoice(null, AllTimelinesLabel, "Draw every checked timeline, one bar per group on each."));
            availableSliceChoices.AddRange(checkedTimelines.Select(timeline => new BetaCompareTimelineSliceChoice(timeline.StoryRouteId, timeline.Name, "Draw only this timeline's feedback, one bar per checked group.")));
        }

        // Counts bars as groups times timelines, so 4 checked groups on 3 checked timelines make
        // 12 bars, and All timelines is marked as a default only when that product exceeds
        // DenseCompareBarLimit.
        bool defaultAllOnSmallProject = availableSliceChoices.Count > 1 && !_hasChosenCompareTimelineSlice && checkedGroupCount * checkedTimelines.Count > DenseCompareBarLimit;

        // The flag is raised while the picker lists are rewritten so that selection and check
        // changes made here are told apart from the author's own clicks; finally clears it even if
        // a sync throws.
        _isReconcilingCompareChoices = true;
        try
        {
            CollectionSync.SyncInPlace(CompareTimelineSliceChoices, availableSliceChoices);
            var preservedChoice = _hasChosenCompareTimelineSlice
                ? CompareTimelineSliceChoices.FirstOrDefault(choice => choice.StoryRouteId == _compareTimelineSliceRouteId)
                : null;
            var allTimelinesChoice = defaultAllOnSmallProject
                ? CompareTimelineSliceChoices.FirstOrDefault(choice => choice.StoryRouteId is null)
                : null;
            // A slice the author chose wins; failing that, All timelines when the grid would be
            // dense; failing that, the first choice, which is All timelines whenever the picker
            // has entries. With one or no checked timeline the list is empty and the selection
            // becomes null.
            SelectedCompareTimelineSlice = preservedChoice ?? allTimelinesChoice ?? CompareTimelineSliceChoices.FirstOrDefault();
            _compareTimelineSliceRouteId = SelectedCompareTimelineSlice?.StoryRouteId;
            // True only when the dense-grid default is what ended up selected, not when the author
            // picked All timelines or it was reached as the first choice.
            IsCompareTimelineSliceDefaulted = allTimelinesChoice is not null && SelectedCompareTimelineSlice == allTimelinesChoice;
        }
        finally
        {
            _isReconcilingCompareChoices = false;
        }

        OnPropertyChanged(nameof(HasCompareTimelineSlice));
        OnPropertyChanged(nameof(IsCompareTimelineSliceDefaulted));
    }

    /// <summary>
    /// Stores the built grid content and raises the change notifications the grid's bindings listen to.
    /// </summary>
    private void SetCompare(BetaCompareVm? compare)
    {
        Compare = compare;
        OnPropertyChanged(nameof(Compare));
        OnPropertyChanged(nameof(HasCompare));
    }

    /// <summary>
    /// Reconciles the compare-grid picker sources to the project's current group and timeline lists, keeping the
    /// author's existing check marks for entries that haven't changed.
    /// </summary>
    private void RebuildCompareChoices(IReadOnlyList<BetaFeedbackEntry> entries)
    {
        // On the very first build the pickers are empty, so everything the feedback touches counts
        // as compared; after that only the current check marks count.
        var comparedGroupIds = CompareGroupChoices.Count == 0
            ? entries.Select(entry => entry.FeedbackGroupId).ToHashSet()
            : CompareGroupChoices.Where(choice => choice.IsChecked).Select(choice => choice.GroupId).ToHashSet();
        var comparedTimelineIds = CompareTimelineChoices.Count == 0
            ? entries.Select(entry => entry.StoryRouteId).ToHashSet()
            : CompareTimelineChoices.Where(choice => choice.IsChecked).Select(choice => choice.StoryRouteId).ToHashSet();

        var allGroupModels = FeedbackGroupSummaries
            .Where(summary => !summary.IsAll)
            .Select(summary => summary.GroupId ?? Guid.Empty)
            .Where(groupId => entries.Any(entry => entry.FeedbackGroupId == groupId))
            .Select(groupId => new CompareGroupModel(
                groupId,
                FeedbackGroupSummaries.First(summary => summary.GroupId == groupId).Label,
                entries.Count(entry => entry.FeedbackGroupId == groupId && comparedTimelineIds.Contains(entry.StoryRouteId))))
            .ToList();
        var allTimelineModels = entries
            .GroupBy(entry => entry.StoryRouteId)
            .Select(group => new CompareTimelineModel(group.Key, TimelineLabelFor(group.Key, group.ToList()), group.Count(entry => comparedGroupIds.Contains(entry.FeedbackGroupId))))
            .OrderBy(model => model.StoryRouteId != Guid.Empty)
            .ThenBy(model => model.Label, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        _isReconcilingCompareChoices = true;
        try
        {
            CollectionSync.ReconcileById(
                CompareGroupChoices,
                allGroupModels,
                model => model.GroupId,
                choice => choice.GroupId,
                model => new BetaCompareGroupChoice(model.GroupId, model.Label, ResponseCountText(model.ResponseCount), !_uncomparedGroupIds.Contains(model.GroupId), OnCompareChoiceChanged),
                (model, _) => new BetaCompareGroupChoice(model.GroupId, model.Label, ResponseCountText(model.ResponseCount), !_uncomparedGroupIds.Contains(model.GroupId), OnCompareChoiceChanged));
            CollectionSync.ReconcileById(
                CompareTimelineChoices,
                allTimelineModels,
                model => model.StoryRouteId,
                choice => choice.StoryRouteId,
                model => new BetaCompareTimelineChoice(model.StoryRouteId, model.Label, ResponseCountText(model.ResponseCount), !_uncomparedTimelineIds.Contains(model.StoryRouteId), OnCompareChoiceChanged),
                (model, _) => new BetaCompareTimelineChoice(model.StoryRouteId, model.Label, ResponseCountText(model.ResponseCount), !_uncomparedTimelineIds.Contains(model.StoryRouteId), OnCompareChoiceChanged));
        }
        finally
        {
            _isReconcilingCompareChoices = false;
        }

        // Each picker marks as available only the options that have feedback in what the other picker currently
        // compares: a group needs entries on a compared timeline, a timeline needs entries from a compared group.
        var groupIdsWithComparedTimelineData = entries.Where(entry => comparedTimelineIds.Contains(entry.StoryRouteId)).Select(entry => entry.FeedbackGroupId).ToHashSet();
        var timelineIdsWithComparedGroupData = entries.Where(entry => comparedGroupIds.Contains(entry.FeedbackGroupId)).Select(entry => entry.StoryRouteId).ToHashSet();
        CompareGroupAvailability = entity => entity is BetaCompareGroupChoice groupChoice && groupIdsWithComparedTimelineData.Contains(groupChoice.GroupId);
        CompareTimelineAvailability = entity => entity is BetaCompareTimelineChoice timelineChoice && timelineIdsWithComparedGroupData.Contains(timelineChoice.StoryRouteId);
        OnPropertyChanged(nameof(CompareGroupAvailability));
        OnPropertyChanged(nameof(CompareTimelineAvailability));
        OnPropertyChanged(nameof(HasCompareTimelinePicker));
    }

    /// <summary>
    /// One response reads singular; other counts, zero included, use the plural with group
    /// separators, as in 1,204 responses.
    /// </summary>
    private static string ResponseCountText(int count) => count == 1 ? "1 response" : $"{count:N0} responses";

    private IReadOnlyList<BetaCompareCoverageVm> BuildCompareCoverage(IReadOnlyList<(string Name, IReadOnlyList<FeedbackBucket> bucketsForGroup)> columns, IReadOnlyList<FeedbackBucket> axisSource)
    {
        // The places are the scenes of the compared timelines that are still in the story; a group
        // covers a place once it scored it. Places no longer in the story are counted apart.
        int currentPlaceCount = axisSource.Count(bucket => bucket.FolderTargetId is null && bucket.Target.IsAvailable);
        return columns.Select((column, index) =>
        {
            var entries = column.bucketsForGroup.SelectMany(bucket => bucket.AggregateEntries).ToList();
            int scored = column.bucketsForGroup.Count(bucket => bucket.FolderTargetId is null && bucket.Target.IsAvailable
                && bucket.AggregateEntries.Any(entry => entry.MetricScores.Count > 0));
            int orphans = column.bucketsForGroup.Count(bucket => !bucket.Target.IsAvailable && bucket.AggregateEntries.Count > 0);
            string timelineText = string.Join(" · ", entries
                .Select(entry => entry.StoryRouteId)
                .Distinct()
                .Select(routeId => TimelineLabelFor(routeId, entries))
                .OrderBy(label => label, StringComparer.CurrentCultureIgnoreCase));
            return new BetaCompareCoverageVm(
                column.Name,
                new SolidColorBrush(BetaReaderPalette.ColorFor(index)),
                Math.Min(scored, currentPlaceCount),
                currentPlaceCount,
                orphans,
                timelineText,
                VersionTextFor(entries));
        }).ToList();
    }

    /// <summary>
    /// Joins the distinct version labels of the given entries, sorted ascending. Returns an empty string when none
    /// of the entries carries an artifact.
    /// </summary>
    private string VersionTextFor(IEnumerable<BetaFeedbackEntry> entries)
    {
        var distinctLabels = entries
            .Where(entry => entry.ArtifactId != Guid.Empty)
            .Select(entry => _project.BetaFeedback.ResolveVersion(entry.ArtifactId))
            .Distinct()
            .Select(BetaVersionIdentity.PackageName)
            .OrderBy(label => label, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        return distinctLabels.Count == 0 ? string.Empty : string.Join(" · ", distinctLabels);
    }
}
