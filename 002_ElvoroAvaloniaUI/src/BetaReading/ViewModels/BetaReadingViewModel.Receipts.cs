/*
 * Builds the groups rail and the per-receipt story structure for imported beta-feedback files, and
 * runs the commands that remove, restore, clear, move and show imported files. Rail rows mix file
 * rows with version nodes that pool files sharing a version. The version nodes are placed in
 * ledger order, and ReconcileRailRow and RailRowKey let a retained node absorb fresh facts. The
 * structure walks the story's current tree and counts the receipt's contributions per folder and
 * scene. Targets it cannot place go under a lost-places section. The remove and restore commands
 * run a history command on _project.BetaFeedback, then call RebuildSummary and _requestFlush and
 * post a notification.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Elvoro.AppDomain.BetaReading;
using Elvoro.AppDomain.Library.StoryPosition;
using Elvoro.AvaloniaUI.Shell;
using Elvoro.Commands.AppDomain.BetaReading;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels
{
    public partial class BetaReadingViewModel : NavigableSectionViewModel
    {
        /// <summary>
        /// The result is a list of file rows and version nodes in the input order, except that the
        /// version nodes are reordered among their own slots. Example: files A(v1), B(none), C(v2),
        /// D(v1) give [node v1 with A and D, B, node v2]. If the ledger lists v2 before v1, the
        /// result becomes [node v2, B, node v1].
        /// </summary>
        private IReadOnlyList<object> BuildRailRows(
            IReadOnlyList<BetaFeedbackReceiptVm> files, Guid feedbackGroupId)
        {
            // Files that share a version are gathered under one version node; files
            // without a version keep their own row.
            var pools = files.Where(file => file.VersionId != Guid.Empty)
                .GroupBy(file => file.VersionId)
                .ToDictionary(pool => pool.Key, pool => pool.ToList());

            var rows = new List<object>();
            // emitted makes each version produce one node; later files of that version add no row
            // because they already sit in the node's pool.
            var emitted = new HashSet<Guid>();

            foreach (var file in files)
            {
                if (file.VersionId == Guid.Empty || !pools.TryGetValue(file.VersionId, out var pool))
                {
                    rows.Add(file);
                    continue;
                }

                // A version node takes the slot of its first file.
                if (emitted.Add(file.VersionId))
                    rows.Add(new BetaFeedbackVersionNodeVm(file.VersionId, PoolVersionFacts(file.VersionId, pool), pool));
            }

            // The version slots are then filled in the order the ledger lists the
            // versions of this group.
            var versionRanks = _project.BetaFeedback.VersionIdsForGroup(feedbackGroupId)
                .Select((versionId, index) => (versionId, index))
                .ToDictionary(item => item.versionId, item => item.index);
            // Versions the ledger does not list rank int.MaxValue and sort last; OrderBy is
            // stable, so they keep their rail order among themselves.
            var version = rows.OfType<BetaFeedbackVersionNodeVm>()
                .OrderBy(row => versionRanks.TryGetValue(row.VersionId, out var rank) ? rank : int.MaxValue)
                .ToList();
            var next = 0;
            // Only the slots already holding nodes are overwritten, so unversioned file rows keep
            // their positions, and next walks the sorted nodes one per slot.
            for (var index = 0; index < rows.Count; index++)
                if (rows[index] is BetaFeedbackVersionNodeVm) rows[index] = version[next++];

            return rows;
        }

        /// <summary>
        /// File names come out in reverse pool order. Readers are split on commas, trimmed,
        /// stripped of empties, deduplicated ignoring case with the first spelling kept, and sorted
        /// by current culture. Example: "Ana, bo" and "ana,Cy" give Ana, bo, Cy. Response counts
        /// are summed, and the package name is the first non-blank one, or null if none is.
        /// </summary>
        private static BetaVersionFacts PoolVersionFacts(Guid versionId, IReadOnlyList<BetaFeedbackReceiptVm> pool)
        {
            var files = pool.Reverse().Select(member => member.FileName).ToList();
            var readers = pool.SelectMany(member => member.ReaderText.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(readerName => readerName, StringComparer.CurrentCultureIgnoreCase).ToList();
            return new BetaVersionFacts(files, readers, versionId, pool.Sum(member => member.ResponseCount), pool.Select(member => member.PackageName).FirstOrDefault(name => !string.IsNullOrWhiteSpace(name)));
        }

        /// <summary>
        /// A fresh version node paired with a retained one is folded into the retained instance
        /// through Apply, and that instance is returned; any other pairing yields the new row.
        /// </summary>
        private static object ReconcileRailRow(object row, object existing)
        {
            if (row is BetaFeedbackVersionNodeVm fresh && existing is BetaFeedbackVersionNodeVm retained)
            {
                retained.Apply(fresh.Facts, fresh.Files);
                return retained;
            }

            return row;
        }

        /// <summary>
        /// Only the two rail row types have keys; anything else throws ArgumentOutOfRangeException.
        /// </summary>
        private static string RailRowKey(object row) => row switch
        {
            BetaFeedbackVersionNodeVm version => version.RowKey,
            BetaFeedbackReceiptVm import => import.RowKey,
            _ => throw new ArgumentOutOfRangeException(nameof(row), row,
                "The groups rail holds version nodes and file rows, and nothing else.")
        };

        /// <summary>
        /// Contributions are grouped by target id and kind. builders acts as a stack of open
        /// folders indexed by depth, and placedTargets records every group the story tree consumed.
        /// missingTargetCount reports the unplaced targets whose descriptor is not available.
        /// </summary>
        private IReadOnlyList<BetaFileStructureNodeVm> BuildReceiptStructure(BetaFeedbackImportReceipt receipt, out int missingTargetCount)
        {
            var byTarget = receipt.Contributions
                .GroupBy(entry => (entry.TargetId, entry.TargetKind))
                .ToDictionary(group => group.Key, group => group.ToList());
            var placedTargets = new HashSet<(Guid TargetId, BetaFeedbackTargetKind TargetKind)>();

            var builders = new List<FileStructureBuilder>();
            FileStructureBuilder? root = null;
            // The structure shows where feedback landed in the story, so the story's own current
            // shape is applied as-is: the import receipt is a historical snapshot, and its
            // capture-time container tree is not what gets displayed.
            foreach (var visit in SceneTreeTraversal.Traverse(_project.LibraryManager.StoryScenePosition, null))
            {
                // Trimming the stack to the folder's depth leaves its parent on top before the
                // folder is pushed. Folders are kept even without feedback; the root takes the
                // workspace name and an empty position, and other folders show their path minus
                // their own name.
                if (visit.IsFolder)
                {
                    while (builders.Count > visit.Depth) builders.RemoveAt(builders.Count - 1);
                    var isRoot = visit.Parent is null;
                    var key = (TargetId: visit.Folder.Id.Value, TargetKind: BetaFeedbackTargetKind.Folder);
                    var folder = new FileStructureBuilder(
                        isRoot ? _project.ActiveWorkspace.Name : visit.Folder.Name,
                        isRoot ? string.Empty : string.Join(" · ", visit.Path.Take(visit.Path.Count - 1)),
                        IsFolder: true, CountFor(byTarget, placedTargets, key));
                    if (isRoot) root = folder;
                    else if (builders.Count > 0) builders[^1].Children.Add(folder);
                    builders.Add(folder);
                    continue;
                }

                // For a scene, trimming to depth + 1 leaves its enclosing folder on top. A scene
                // is skipped when no folder is open or it has no contributions, so only scenes
                // with feedback appear.
                if (visit.Scene is not { } scene) continue;

                while (builders.Count > visit.Depth + 1) builders.RemoveAt(builders.Count - 1);
                if (builders.Count == 0) continue;
                var sceneKey = (TargetId: scene.Id.Value, TargetKind: BetaFeedbackTargetKind.Scene);
                if (!byTarget.ContainsKey(sceneKey)) continue;
                builders[^1].Children.Add(new FileStructureBuilder(
                    scene.Title, string.Empty, IsFolder: false, CountFor(byTarget, placedTargets, sceneKey),
                    BuildImportedScenePeekCommand(receipt, scene.Id.Value, scene.Title, string.Empty)));
            }

            var rows = new List<BetaFileStructureNodeVm>();
            // If nothing under the built root carries responses, no story-tree rows are shown at
            // all.
            var storyRoot = root?.Build();
            if (storyRoot is not null && storyRoot.ResponseCountInSubtree > 0)
            {
                // With more than one book the book is the meaningful placement to show, so keep
                // it; with one book the book is pure ceremony and the story itself is the root.
                if (HasMultipleBooks || storyRoot.ResponseCount > 0) rows.Add(storyRoot);
                else rows.AddRange(storyRoot.Children);
            }

            // Groups that CountFor never marked matched no current folder or scene. Each is
            // resolved from its first entry and sorted by story path, then title.
            var missing = byTarget.Where(pair => !placedTargets.Contains(pair.Key))
                .Select(pair => (Descriptor: _targetCatalog.Resolve(pair.Value[0]), Count: pair.Value.Count))
                .OrderBy(item => item.Descriptor.StoryPath, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(item => item.Descriptor.Title, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            missingTargetCount = missing.Count(item => !item.Descriptor.IsAvailable);
            if (missing.Count > 0)
            {
                var lostRoot = new FileStructureBuilder(LostPlacesSectionTitle, string.Empty, IsFolder: true, 0);
                foreach (var item in missing)
                {
                    var parent = lostRoot;
                    // Each captured path part reuses a folder child of the same title, compared
                    // ignoring case, or creates one. For example, items under [Book, Part 1] and
                    // [Book, Part 2] share one Book folder; a blank path puts the item directly
                    // under the lost root.
                    foreach (var pathPart in SplitCapturedStoryPath(item.Descriptor.StoryPath))
                    {
                        var existing = parent.Children.FirstOrDefault(child => child.IsFolder &&
                            string.Equals(child.Title, pathPart, StringComparison.OrdinalIgnoreCase));
                        if (existing is null)
                        {
                            existing = new FileStructureBuilder(pathPart, string.Empty, IsFolder: true, 0);
                            parent.Children.Add(existing);
                        }
                        parent = existing;
                    }

                    // Only scene targets get a peek command; folder targets get none.
                    var peek = item.Descriptor.TargetKind == BetaFeedbackTargetKind.Scene
                        ? BuildImportedScenePeekCommand(receipt, item.Descriptor.TargetId,
                            item.Descriptor.Title, BetaTargetLabel.Position(item.Descriptor))
                        : null;
                    parent.Children.Add(new FileStructureBuilder(
                        item.Descriptor.Title, BetaTargetLabel.Position(item.Descriptor),
                        item.Descriptor.TargetKind == BetaFeedbackTargetKind.Folder, item.Count, peek,
                        IsMissing: !item.Descriptor.IsAvailable));
                }
                rows.Add(lostRoot.Build());
            }
            return rows;
        }

        /// <summary>
        /// A key is marked placed only when the receipt has entries for it, and that mark is what
        /// keeps it out of the lost-places section. Placing the same key again is harmless because
        /// placedTargets is a set.
        /// </summary>
        private static int CountFor(
            IReadOnlyDictionary<(Guid TargetId, BetaFeedbackTargetKind TargetKind), List<BetaFeedbackEntry>> byTarget,
            HashSet<(Guid TargetId, BetaFeedbackTargetKind TargetKind)> placedTargets,
            (Guid TargetId, BetaFeedbackTargetKind TargetKind) key)
        {
            if (!byTarget.TryGetValue(key, out var entries)) return 0;
            placedTargets.Add(key);
            return entries.Count;
        }

        private static IReadOnlyList<string> SplitCapturedStoryPath(string storyPath) =>
            string.IsNullOrWhiteSpace(storyPath)
                ? []
                : storyPath.Split(CapturedStoryPathSeparators, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

        /// <summary>
        /// With no DestructiveConfirm set, removal proceeds without asking. A failed history
        /// command returns with no rebuild, flush or message.
        /// </summary>
        [RelayCommand]
        private async Task RemoveImportedSheet(BetaFeedbackReceiptVm? receipt)
        {
            if (receipt is null) return;
            if (DestructiveConfirm is { } confirm && !await confirm(
                "Remove this file?",
                $"Remove '{receipt.FileName}' and its responses? Older responses it replaced will return.",
                "Remove"))
                return;

            var result = ExecuteHistoryCommand(new RemoveBetaFeedbackImportCommand(() => _project.BetaFeedback, receipt.ReceiptId));
            if (!result.Success) return;

            RebuildSummary();
            _requestFlush();
            _statusNotifications?.Notify($"Removed '{receipt.FileName}'");
        }

        [RelayCommand]
        private async Task RemoveImportedSheets(IReadOnlyList<BetaFeedbackReceiptVm>? receipts)
        {
            if (receipts is null || receipts.Count == 0) return;

            // Receipts are collapsed by ReceiptId, so the count in the prompt, the command and the
            // message is the number of distinct files.
            var selected = receipts.DistinctBy(receipt => receipt.ReceiptId).ToList();
            if (selected.Count == 0) return;

            if (DestructiveConfirm is { } confirm && !await confirm(
                "Remove selected files?",
                $"Remove {selected.Count:N0} files and their responses? Older responses they replaced will return.",
                "Remove"))
                return;

            var result = ExecuteHistoryCommand(new RemoveBetaFeedbackImportsCommand(
                () => _project.BetaFeedback,
                selected.Select(receipt => receipt.ReceiptId).ToArray()));
            if (!result.Success) return;

            RebuildSummary();
            _requestFlush();
            _statusNotifications?.Notify(selected.Count == 1
                ? "Removed 1 file"
                : $"Removed {selected.Count:N0} files");
        }

        /// <summary>
        /// The recycled receipt is looked up first for its display name; an unknown id returns
        /// without doing anything.
        /// </summary>
        private void RestoreRecycledImport(Guid receiptId)
        {
            var recycled = _project.BetaFeedback.FindRecycledReceipt(receiptId);
            if (recycled is null) return;

            var result = ExecuteHistoryCommand(new RestoreBetaFeedbackImportCommand(() => _project.BetaFeedback, receiptId, null));
            if (!result.Success) return;

            RebuildSummary();
            _requestFlush();
            _statusNotifications?.Notify($"Restored '{recycled.DisplayFileName}'");
        }

        [RelayCommand]
        private void RestoreAllRecycledImports()
        {
            var visibleImports = _project.BetaFeedback.VisibleRecycledReceipts;
            // The count is taken before the restore runs, and the message reports that count.
            var restoredCount = visibleImports.Count;
            if (restoredCount == 0) return;

            var result = ExecuteHistoryCommand(new RestoreBetaFeedbackImportsCommand(() => _project.BetaFeedback));
            if (!result.Success) return;

            RebuildSummary();
            _requestFlush();
            _statusNotifications?.Notify(restoredCount == 1
                ? "Restored 1 file"
                : $"Restored {restoredCount:N0} files");
        }

        [RelayCommand]
        private async Task ClearImportBin()
        {
                // Clear only what the user can currently see, by the exact identities
                // in this snapshot.
                var visibleImports = _project.BetaFeedback.VisibleRecycledReceipts;
                var clearedCount = visibleImports.Count;
                if (clearedCount == 0) return;

            if (DestructiveConfirm is { } confirm && !await confirm(
                "Clear deleted files?",
                $"Delete {clearedCount:N0} files when this project closes? This cannot be undone.",
                "Clear all"))
                return;

            // Marking goes straight to the ledger instead of through a history command, and this
            // path requests no flush; the messages state the files are removed when the project
            // closes.
            _project.BetaFeedback.MarkRecycledReceiptsForDestruction(
                    visibleImports.Select(recycledImport => recycledImport.ReceiptId).ToArray());

            RebuildSummary();
            _statusNotifications?.Warn(clearedCount == 1
                ? "1 deleted file will be permanently removed when the project closes."
                : $"{clearedCount:N0} deleted files will be permanently removed when the project closes.");
        }

        [RelayCommand]
        private void ToggleImportBin()
        {
            IsImportBinOpen = !IsImportBinOpen;
        }

        [RelayCommand]
        private async Task MoveImportedSheet(BetaFeedbackReceiptVm? receipt)
        {
            if (receipt is null) return;
            // A receipt that belongs to no group cannot be moved. The destination is resolved with
            // the file name as the claim and the current group as the source. A cancelled choice
            // (null) or the same group ends the move.
            var fromGroupId = _project.BetaFeedback.FindGroupForReceipt(receipt.ReceiptId);
            if (fromGroupId is null) return;
            IReadOnlyList<string> targetClaim = [receipt.FileName];
            var toGroupId = await ResolveImportDestinationAsync(
                targetClaim, fromGroupId.Value, BetaImportTargetPurpose.Move, fromGroupId.Value);
            if (toGroupId is null || toGroupId == fromGroupId) return;
            var historyTargetGroupId = toGroupId.GetValueOrDefault();
            MoveImportedSheetTo(receipt.ReceiptId, historyTargetGroupId);
        }
    }
}
