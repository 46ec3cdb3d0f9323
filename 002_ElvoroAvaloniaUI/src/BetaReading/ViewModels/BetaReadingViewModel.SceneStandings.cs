/*
 * Turns received beta-reader feedback into two views: a per-place standings list and the rail of
 * imported feedback files. For standings, feedback buckets are narrowed to scene-level buckets, or
 * else to a single folder layer. Each remaining bucket gets a score share and counts of warm and
 * cold reader marks, which go to SceneStandingCalculator.Rank and come back as display rows. The
 * rail rebuild refills ImportedSheets newest first, groups the rows by feedback group and
 * reconciles each group summary's file list in the project's receipt order. It also refreshes
 * recycled imports and restores the previous rail selection.
 */
#pragma warning disable VSTHRD100
using System.Windows.Input;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elvoro.AppDomain;
using Elvoro.AppDomain.BetaReading;
using Elvoro.AppDomain.Metrics;
using Elvoro.AppDomain.Project;
using Elvoro.Core.Analytics.Standing;
using Elvoro.AppDomain.Workspace;
using Elvoro.AvaloniaUI.Mvvm;
using Elvoro.AvaloniaUI.Shell;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

public partial class BetaReadingViewModel
{
    // ===== received feedback =====

    private string BuildGroupSummaryScopeText(
        IReadOnlyList<FeedbackBucket> buckets,
        int readerCount)
    {
        var groupName = ResultsGroupPickerSummary;
        // Only buckets that hold at least one entry count as places; with 1 reader and 3 such
        // buckets the text reads "group · 1 reader · 3 places with feedback".
        var placeCount = buckets.Count(bucket => bucket.Entries.Count > 0);
        return string.Join(
            " · ",
            groupName,
            readerCount == 1 ? "1 reader" : $"{readerCount:N0} readers",
            placeCount == 1 ? "1 place with feedback" : $"{placeCount:N0} places with feedback");
    }

    private IReadOnlyList<BetaSceneStandingRowVm> BuildSceneStandings(
        IReadOnlyList<FeedbackBucket> buckets,
        IReadOnlySet<Guid> feedbackGroupIds)
    {
        // Standing needs an owning scene: folder-level comments cannot claim a
        // scene. When a group places nothing directly in a scene, fall back to
        // the folder layer that holds the most buckets.
        var sceneLevelBuckets = buckets.Where(bucket => !bucket.FolderTargetId.HasValue).ToList();
        var rankableBuckets = sceneLevelBuckets.Count > 0 ? sceneLevelBuckets : FolderBucketsAtOneLayer(buckets);
        if (rankableBuckets.Count == 0)
        {
            return [];
        }

        // The registry keys are listed once and reused both for score shares and, as ids, for the
        // row headlines.
        var metricKeys = _project.LibraryManager.MetricRegistry.Keys.Items.ToList();
        // Reader annotations in the selected groups are indexed by scene so each bucket can look
        // up its marks by TargetId in one step.
        var marksByScene = ScopedAnnotations(feedbackGroupIds)
            .GroupBy(annotation => annotation.SceneId)
            .ToDictionary(group => group.Key, group => (IReadOnlyList<BetaFeedbackReaderAnnotation>)group.ToList());
        var byKey = new Dictionary<Guid, FeedbackBucket>();
        var inputs = new List<SceneStandingInput>();
        foreach (var bucket in rankableBuckets)
        {
            // A repeated TargetId keeps the first bucket; later duplicates are skipped so each key
            // feeds the ranking once and byKey stays one-to-one.
            if (!byKey.TryAdd(bucket.TargetId, bucket))
            {
                continue;
            }

            var marks = marksByScene.GetValueOrDefault(bucket.TargetId, []);
            var scoreShare = ScoreShareFor(bucket, metricKeys);
            var warmCount = marks.Count(mark => mark.Reaction.IsWarm());
            var coldCount = marks.Count(mark => mark.Reaction.IsCold());
            if (scoreShare is null && warmCount == 0 && coldCount == 0)
            {
                // No measure of its own: excluded from the relative ranking.
                continue;
            }

            // Counts distinct non-blank reader names ignoring case, so "Ana", "ana" and " " count
            // as 1.
            var readerNames = bucket.Entries
                .Select(entry => entry.ReaderName)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count();
            inputs.Add(new SceneStandingInput(
                bucket.TargetId,
                scoreShare,
                warmCount,
                coldCount,
                readerNames));
        }

        var metricKeyIds = metricKeys.Select(key => key.Id.Value).ToList();
        // Rank's output order is kept; the ContainsKey filter guarantees the byKey lookup in the
        // row builder cannot miss.
        return SceneStandingCalculator.Rank(inputs)
            .Where(standing => byKey.ContainsKey(standing.Key))
            .Select(standing => BuildStandingRow(
                byKey[standing.Key],
                standing,
                metricKeyIds,
                marksByScene.GetValueOrDefault(standing.Key, [])))
            .ToList();
    }

    private static IReadOnlyList<FeedbackBucket> FolderBucketsAtOneLayer(IReadOnlyList<FeedbackBucket> buckets)
    {
        // An empty result here also empties the standings, because the caller returns no rows for
        // an empty rankable list.
        var folderLevel = buckets.Where(static bucket => bucket.FolderTargetId.HasValue).ToList();
        if (folderLevel.Count == 0)
        {
            return [];
        }

        // The layer is the level name shared by the most folder buckets; on a tie, the first name
        // in input order wins because the sort is stable. Comparison ignores case, so "Part" and
        // "part" form one layer.
        var layer = folderLevel
            .GroupBy(static bucket => bucket.Target.LevelName, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(static group => group.Count())
            .First().Key;
        // The matching ignores case the same way the grouping did, so every bucket in the winning
        // layer is returned.
        return folderLevel.Where(bucket => string.Equals(bucket.Target.LevelName, layer, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    private static double? ScoreShareFor(FeedbackBucket bucket, IReadOnlyList<MetricKey> metricKeys)
    {
        // Each metric yields the average of its scores' positions on its scale, then the bucket's
        // share averages those per-metric values, so every metric weighs the same whatever its
        // score count. With min 1 and max 5, scores 3 and 5 give 0.5 and 1, a share of 0.75.
        var shares = metricKeys
            .Select(metricKey =>
            {
                // Each score counts as its share of the metric's scale, from 0 at the minimum to 1
                // at the maximum; a metric without a scale contributes nothing.
                var scored = bucket.Entries
                    .SelectMany(entry => entry.MetricScores)
                    .Where(score => score.MetricKeyId == metricKey.Id.Value && metricKey.Max > metricKey.Min)
                    .Select(score => Math.Clamp((score.Value - metricKey.Min) / (metricKey.Max - metricKey.Min), 0d, 1d))
                    .Where(contribution => contribution > 0d)
                    .ToList();
                return scored.Count == 0 ? (double?)null : scored.Average();
            })
            .Where(share => share is not null)
            .Select(share => share!.Value)
            .ToList();
        // Null means no metric had a positive contribution, which the caller treats as having no
        // score measure.
        return shares.Count == 0 ? null : shares.Average();
    }

    private BetaSceneStandingRowVm BuildStandingRow(
        FeedbackBucket bucket,
        SceneStanding standing,
        IReadOnlyList<Guid> metricKeyIds,
        IReadOnlyList<BetaFeedbackReaderAnnotation> marks)
    {
        // The overall average comes from the shared bucket-average helper so the headline matches
        // other averages; the single bucket's result sits at index 0.
        var averages = BucketOverallAverages(new[] { bucket }, metricKeyIds);
        var overall = averages[0].Item2;
        var headline = overall is null ? "no scores yet" : $"{Format(overall)} avg";
        return new BetaSceneStandingRowVm(
            CreateBucketTargetResult(bucket),
            headline,
            DominantReactionText(marks),
            Math.Clamp(standing.Standing, 0d, 1d));
    }

    private static string DominantReactionText(IReadOnlyList<BetaFeedbackReaderAnnotation> marks)
    {
        // Only stamped reactions compete; the most frequent wins and a tie goes to the lower enum
        // value, so 2 marks of value 1 beat 2 marks of value 3. No stamped marks gives an empty
        // string.
        var dominant = marks
            .Where(mark => mark.Reaction.IsStamped())
            .GroupBy(mark => mark.Reaction)
            .OrderByDescending(group => group.Count())
            .ThenBy(group => (int)group.Key)
            .FirstOrDefault();
        return dominant is null
            ? string.Empty
            : $"{dominant.Count():N0}× {BetaFeedbackReaderVocabularyDisplay.Label(dominant.Key)}";
    }

    private void RebuildImportedSheets()
    {
        // Rail identity lives on stable file-group rows. The children synthesize
        // their own local "all" boundary inline; reconcile updates placement,
        // order, occupancy, names, warnings, and child selection without
        // replacing sibling rows or child collections just to refresh text.
        ImportedSheets.Clear();
        var filesByGroup = new Dictionary<Guid, List<BetaFeedbackReceiptVm>>();
        foreach (var receipt in _project.BetaFeedback.Receipts
            .OrderByDescending(static receipt => receipt.ImportedAtUtc))
        {
            var structure = BuildReceiptStructure(receipt, out var placed);
            var row = new BetaFeedbackReceiptVm(
                receipt.ReceiptId,
                receipt.DisplayFileName,
                receipt.ImportedAtUtc.ToLocalTime().ToString("g"),
                receipt.Contributions.Count,
                _project.BetaFeedback.EffectiveResponseCount(receipt.ReceiptId),
                string.Join(", ", receipt.ReaderNames),
                receipt.Report,
                structure,
                receipt.ReaderNames.Count,
                receipt.Contributions.Count(static entry => !string.IsNullOrWhiteSpace(entry.Comment)) + receipt.Annotations.Count,
                placed)
            {
                // The version and snapshot lookups use the receipt's first non-empty artifact id,
                // which is Guid.Empty when the receipt has none.
                VersionId = _project.BetaFeedback.ResolveVersion(ReceiptArtifactId(receipt)),
                HasSourceDraft = HasSnapshot(ReceiptArtifactId(receipt)),
                PackageName = receipt.PackageName,
            };
            ImportedSheets.Add(row);
            if (!filesByGroup.TryGetValue(receipt.FeedbackGroupId, out var files))
            {
                files = [];
                filesByGroup[receipt.FeedbackGroupId] = files;
            }
            files.Add(row);
        }
        OnPropertyChanged(nameof(HasImportedSheets));
        // Recycled imports are refreshed here as well, so one rebuild keeps both lists current.
        RebuildRecycledImports();
        // Maps each receipt id to its position in the project's ReceiptOrder for sorting the rail
        // files.
        var receiptRanks = _project.BetaFeedback.ReceiptOrder
            .Select(static (receiptId, index) => (receiptId, index))
            .ToDictionary(static item => item.receiptId, static item => item.index);

        foreach (var summary in FeedbackGroupSummaries)
        {
            // The "all" summary gets no files; other groups sort their files by ReceiptOrder
            // position, and receipts missing from that order go last at int.MaxValue, keeping
            // their newest-first order because OrderBy is stable.
            var files = summary.IsAll || !filesByGroup.TryGetValue(summary.GroupId ?? Guid.Empty, out var groupFiles)
                ? []
                : groupFiles.OrderBy(file => receiptRanks.TryGetValue(file.ReceiptId, out var rank) ? rank : int.MaxValue).ToList();
            var rows = BuildRailRows(files, summary.GroupId ?? Guid.Empty);
            // Reconciling by row key updates existing rows in place rather than replacing the
            // collection, so bound rail rows and their children survive the rebuild.
            CollectionSync.ReconcileById(
                summary.Files,
                rows,
                row => RailRowKey(row),
                RailRowKey,
                static row => row,
                ReconcileRailRow);
        }

        // The previously selected receipt is found again by id among the fresh rows.
        SelectedImportedSheet = ImportedSheets.FirstOrDefault(row => row.ReceiptId == _selectedReceiptId);
        if (SelectedImportedSheet is not null)
        {
            SelectedRailItem = SelectedImportedSheet;
        }
        else if (_selectedReceiptGroupId is { } lostFileGroupId)
        {
            // When the selected receipt is gone, the remembered group id is cleared and selection
            // moves to that group's summary, or to the current group summary if the group itself
            // is gone.
            _selectedReceiptGroupId = null;
            SelectedRailItem = FeedbackGroupSummaries.FirstOrDefault(row => row.GroupId == lostFileGroupId) ?? SelectedFeedbackGroupSummary;
        }
    }

    private void RebuildRecycledImports()
    {
        // Recycled rows are ordered newest recycled first; each row's restore command captures its
        // own receipt id.
        var recycledImports = _project.BetaFeedback.VisibleRecycledReceipts
            .OrderByDescending(static recycledImport => recycledImport.RecycledAtUtc)
            .Select(recycledImport => new BetaFeedbackRecycledImportVm(
                recycledImport.ReceiptId,
                recycledImport.DisplayFileName,
                recycledImport.RecycledAtUtc.ToLocalTime().ToString("g"),
                new RelayCommand(() => RestoreRecycledImport(recycledImport.ReceiptId))))
            .ToList();
        // Rows are matched by ReceiptId, so existing recycled rows are kept and only added or
        // removed ones change.
        CollectionSync.ReconcileById(
            RecycledImports,
            recycledImports,
            row => row.ReceiptId,
            row => row.ReceiptId,
            static row => row);
        // Both notifications follow the reconcile so the flag and count text reflect the updated
        // list.
        OnPropertyChanged(nameof(HasRecycledImports));
        OnPropertyChanged(nameof(RecycledImportCountText));
    }

    /// <summary>
    /// Contributions are searched before annotations, and the first non-empty artifact id wins;
    /// Guid.Empty comes back only when neither has one.
    /// </summary>
    private static Guid ReceiptArtifactId(BetaFeedbackImportReceipt receipt)
        => receipt.Contributions.Select(static entry => entry.ArtifactId)
            .Concat(receipt.Annotations.Select(static annotation => annotation.ArtifactId))
            .FirstOrDefault(static candidate => candidate != Guid.Empty);
}
