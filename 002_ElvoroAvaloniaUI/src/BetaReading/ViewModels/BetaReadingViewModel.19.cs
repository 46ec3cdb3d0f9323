/*
 * Handles the beta-reader side of the view model: importing reader sheets into groups, exporting
 * analysis and reviewback JSON, loading sample feedback, creating and deleting reader groups,
 * choosing timeline slices, and opening, answering and closing reviewback projects. Most user
 * edits go through CommandHistory.Execute with an apply/revert pair so they can be undone and
 * redone. The apply side usually updates group or project state, clears cached chart data and then
 * schedules a rebuild. File commands share one path: find the window, open a StorageProvider
 * picker, take the local path, normalise it through BetaDataStore.EnsureLocalDataPath, then report
 * the outcome in StatusMessage. Several members share state through SelectedProject, SelectedBeta,
 * ReviewProject, OpenReviewProjectPath, _compareTimelineSliceRouteId and
 * AttentionProjectionRevision.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SkiaSharp;
using Elvoro.AppDomain;
using Elvoro.AppDomain.BetaReading;
using Elvoro.AvaloniaUI.Analytics.Canvas;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;
using Elvoro.AvaloniaUI.Shell;
using Elvoro.Commands;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Rendering;
namespace Elvoro.AvaloniaUI.BetaReading.ViewModels
{
    public partial class BetaReadingViewModel : NavigableSectionViewModel
    {
        /// <summary>
        /// Static comparer for (string, string) label pairs, shared by every instance and handed to
        /// each GroupMetric built in GroupMetricSubjectAsync.
        /// </summary>
        private static readonly IEqualityComparer<(string, string)> OrphanLabelComparer = new OrphanLabelEqualityComparer();
        /// <summary>
        /// Interest built once that pairs the timeline entity kind with the name aspect.
        /// </summary>
        private static readonly MutationInterest TimelineNamingInterest = new(EntityKinds.Timeline, ChangeAspects.Name);
        /// <summary>
        /// Interest built once that pairs the reader-question entity kind with the content aspect.
        /// </summary>
        private static readonly MutationInterest ReaderQuestionInterest = new(EntityKinds.ReaderQuestion, ChangeAspects.Content);

        /// <summary>
        /// The two tabs of the groups page, each with an id, a title and a one-line description;
        /// the list is static, so every view model shows the same tabs in this order.
        /// </summary>
        public static IReadOnlyList<BetaGroupsPageTab> GroupsPageTabs { get; } =
        [
            new BetaGroupsPageTab("page:organize", "Organize", "Your groups, their files, and what each one holds."),
            new BetaGroupsPageTab("page:compare", "Compare", "Read several groups' scores side by side.")
        ];

        /// <summary>
        /// Both "/" and " &gt; " count as separators in a captured story path.
        /// </summary>
        private static readonly string[] CapturedStoryPathSeparators = ["/", " > "];
        /// <summary>
        /// Debounce window of 400 ms for syncing review answers.
        /// </summary>
        private static readonly TimeSpan ReviewAnswerSyncDebounce = TimeSpan.FromMilliseconds(400);

        /// <summary>
        /// Enabled only while CanRedo holds. After the history replays its next entry,
        /// RedoDescription and the execution command states are raised, so the button label and
        /// CanExecute follow the new history position.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanRedo))]
        public void Redo()
        {
            CommandHistory.Redo();
            RaisePropertyChanged(nameof(RedoDescription));
            RaiseBetaExecutionCommandStates();
        }

        /// <summary>
        /// Imports one or more picked sheets. For each file it either re-adds the store's own data
        /// file to a group or copies the file into the group folder through the import service.
        /// Each import registers an undoable command. The selection, data and dashboards refresh
        /// once, after the loop.
        /// </summary>
        [RelayCommand]
        public async Task Import()
        {
            // The picker needs a window's StorageProvider. WindowFor can yield nothing when the
            // view model has no window, and that case is reported in the status.
            var window = WindowCommands?.WindowFor(this);
            if (window is null)
            {
                StatusMessage = "Import could not start because the editor window is not connected.";
                return;
            }

            var results = await window.StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
            {
                Title = "Import a beta reader sheet",
                AllowMultiple = true,
                FileTypeFilter = BetaFeedbackSheetImportService.ImportFileTypes
            });
            // A cancelled picker, an empty pick or no open project ends the import with no status
            // message.
            if (results is null || results.Count == 0 || SelectedProject is null)
            {
                return;
            }

            foreach (var file in results)
            {
                // Storage items with no local file path are skipped one by one; the rest of the
                // picked files still import.
                var path = file.TryGetLocalPath();
                if (string.IsNullOrWhiteSpace(path))
                {
                    continue;
                }

                // The current feedback file path is read again on each pass, so the target group
                // is chosen against the selection as it stands for that file.
                var selectedPath = SelectedProject.SelectedBetaFeedbackFilePath;
                // The target group comes from three fallbacks in turn. First, a group whose sheets
                // folder equals the folder of the selected feedback file; for example, selected
                // file C:\p\Sheets\A\s1.json matches a group whose SheetsFolderPath is
                // C:\p\Sheets\A, ignoring case. Next, a group whose FilePath is that exact file.
                // Last, the first group missing either path.
                var target = SelectedProject.BetaGroups.FirstOrDefault(group => string.Equals(group.SheetsFolderPath, Path.GetDirectoryName(selectedPath), StringComparison.OrdinalIgnoreCase))
                    ?? SelectedProject.BetaGroups.FirstOrDefault(group => string.Equals(group.FilePath, selectedPath, StringComparison.OrdinalIgnoreCase))
                    ?? SelectedProject.BetaGroups.FirstOrDefault(group => string.IsNullOrWhiteSpace(group.SheetsFolderPath) || string.IsNullOrWhiteSpace(group.FilePath));
                // No group can take a sheet, so the loop stops with break and none of the
                // remaining files are tried.
                if (target is null)
                {
                    StatusMessage = "Import sheets needs a readers group. Create a group, select its tile, then import again.";
                    break;
                }

                // The path is normalised before the comparison below, so the same file reached by
                // two spellings compares equal.
                var sourcePath = BetaDataStore.EnsureLocalDataPath(path);
                // Picking the file the beta data store already points at does not copy it. The
                // code reuses the group's existing bundle for that path or asks
                // BetaGroupFeedbackSheetImport to add one.
                if (string.Equals(_betaData.Path, sourcePath, StringComparison.OrdinalIgnoreCase))
                {
                    var imported = _betaFeedbackSheets.List(target.Id)
                        .FirstOrDefault(bundle => string.Equals(bundle.Sheet.FilePath, _betaData.Path, StringComparison.OrdinalIgnoreCase));
                    if (imported is null)
                    {
                        // A null result means the add failed. The status takes
                        // MetadataService.FailureMessage and the loop moves on to the next file.
                        imported = BetaGroupFeedbackSheetImport.TryAddToGroup(_betaData, _betaFeedbackSheets, target.Id);
                        if (imported is null)
                        {
                            StatusMessage = MetadataService.FailureMessage;
                            continue;
                        }
                    }

                    // AddImportedSheet hands the callback an entry, and the callback turns it into
                    // an undoable command. Phase, stranger count, usable sheet count and the
                    // project and group ids are read once here, so a later redo reapplies these
                    // captured values rather than recomputing them.
                    target.AddImportedSheet(imported, entry =>
                    {
                        var phase = _betaFeedbackSheets.Phase(target.Id);
                        var strangers = _betaFeedbackSheets.StrangerCount(target.Id);
                        // Only bundles whose sheet is usable feedback shared by another reader
                        // count toward the group's sheet count.
                        var sheetCount = _betaFeedbackSheets.List(target.Id).Count(candidate => candidate.Sheet.IsUsableFeedbackSharedByAnotherReader);
                        var projectPath = SelectedProject.Project.FilePath;
                        var projectId = SelectedProject.Project.ProjectId;
                        var groupId = target.Id;
                        return CommandHistory.Execute(new CommandCore.MutationCommand(
                            entry,
                            () =>
                            {
                                target.SetSheetCount(sheetCount);
                                target.ApplyPhaseFromData(phase, strangers);
                                OrphanAssessmentsChanged?.Invoke(projectPath, projectId);
                                // Chart data is cleared and rebuilt only when the analysis on
                                // screen belongs to this project and group; other groups' imports
                                // leave the chart alone.
                                if (SameAnalysisTarget(projectId, groupId))
                                {
                                    ClearCached(CacheScope.Data);
                                    ScheduleRebuild(ChartRefreshKind.Data);
                                }
                                RaiseAttentionProjectionCommands();
                            },
                            () =>
                            {
                                // Undo takes the sheet back out of the group and repeats the same
                                // orphan, chart and attention notifications as apply.
                                target.RemoveSheet(imported);
                                OrphanAssessmentsChanged?.Invoke(projectPath, projectId);
                                if (SameAnalysisTarget(projectId, groupId))
                                {
                                    ClearCached(CacheScope.Data);
                                    ScheduleRebuild(ChartRefreshKind.Data);
                                }
                                RaiseAttentionProjectionCommands();
                            }));
                    });
                    // Sheets is raised so bound sheet lists re-read after this file.
                    RaisePropertyChanged(nameof(Sheets));
                    continue;
                }

                // Any other file is copied into the target group's sheets folder and checked
                // against the project's question list. The report sorts the file into imported,
                // duplicate, incomplete or invalid paths.
                var report = BetaFeedbackSheetImportService.ImportIntoGroup(sourcePath, target.SheetsFolderPath, SelectedProject.BetaQuestions.List());
                if (!string.IsNullOrWhiteSpace(report.ImportedSheetPath))
                {
                    // The sheet goes onto the shelf and the group state refreshes before
                    // FindBetaSheet runs, so the lookup can see the new file.
                    target.AddImportedSheetToShelf(report.ImportedSheetPath);
                    RefreshGroupSheetState(target);
                    OrphanAssessmentsChanged?.Invoke(SelectedProject.Project.FilePath, SelectedProject.Project.ProjectId);
                    var imported = FindBetaSheet(target, report.ImportedSheetPath);
                    if (imported is not null)
                    {
                        // The replay command's apply appends the entry to history and adopts its
                        // After path. Its revert removes the sheet and appends a mirrored entry,
                        // with Before and After swapped, For set to Import and an UndoneAt stamp,
                        // so the undo is recorded as its own history event.
                        target.AddImportedSheet(imported, entry => CommandHistory.Execute(new CommandCore.ReplayCommand(
                            category: entry.Category,
                            label: entry.Label,
                            payload: entry,
                            apply: _ =>
                            {
                                AppendHistory(entry);
                                target.AdoptImportedSheetPath(entry.After);
                                RefreshGroupSheetState(target);
                            },
                            revert: () =>
                            {
                                target.RemoveSheet(imported);
                                AppendHistory(entry with { After = entry.Before, Before = entry.After, For = HistoryRedoFor.Import, UndoneAt = DateTimeOffset.UtcNow });
                                RefreshGroupSheetState(target);
                            })));
                    }
                }

                // Sums all four report buckets. For example, 2 imported and 1 duplicate give
                // "Imported 2, skipped 1 duplicates, 0 incomplete, 0 invalid." StatusMessage is
                // overwritten on each pass, so after several files only the last file's summary
                // remains.
                var count = report.ImportedSheetPaths.Count + report.DuplicateSheetPaths.Count + report.IncompleteSheetPaths.Count + report.InvalidSheetPaths.Count;
                StatusMessage = count == 0
                    ? report.InvalidSheetPaths.FirstOrDefault() ?? "No importable reader sheets were found."
                    : $"Imported {report.ImportedSheetPaths.Count}, skipped {report.DuplicateSheetPaths.Count} duplicates, {report.IncompleteSheetPaths.Count} incomplete, {report.InvalidSheetPaths.Count} invalid.";
            }

            // After every file is handled, the selected beta, data, project selection and
            // dashboards are refreshed once, in that order.
            SelectedBeta = SelectedProject.SelectedBetaFeedbackGroup;
            RefreshBetaData();
            RefreshProjectBetaFeedbackSelection();
            RefreshBetaDashboards();

            // The header counters are copied from the selected group only when a group id is set
            // and the project still holds that group; otherwise they keep their previous values.
            var groupId = SelectedProject.SelectedGroupId;
            if (!groupId.HasValue)
            {
                return;
            }

            var sheets = SelectedProject.BetaFeedbackGroups.FirstOrDefault(group => group.Id == groupId.Value);
            if (sheets is null)
            {
                return;
            }

            BetaFeedbackSheetCount = sheets.SheetCount;
            BetaPhase = sheets.SelectedPhase;
            StrangerCount = sheets.SelectedStrangerCount;
            RaisePropertyChanged(nameof(Sheets));
        }
        
        /// <summary>
        /// Writes one JSON file holding the current analysis, projections derived from the outline,
        /// metric snapshot and beta stores. It needs a window, a project, a chart and an outline
        /// path before showing the save picker.
        /// </summary>
        public async Task ExportProject()
        {
            var window = WindowCommands?.WindowFor(this);
            if (window is null || SelectedProject is null || Chart is null || string.IsNullOrWhiteSpace(SelectedProject.Project.StoryOutlinePath))
            {
                StatusMessage = "Export is unavailable right now.";
                return;
            }

            var file = await window.StorageProvider.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions
            {
                Title = "Export project analysis",
                SuggestedFileName = $"analysis-v{Analysis.OutlineChangeId}.json",
                DefaultExtension = ".json",
                FileTypeChoices =
                [
                    new Avalonia.Platform.Storage.FilePickerFileType("Analysis JSON")
                    {
                        Patterns = ["*.json"]
                    }
                ]
            });
            // A cancelled save dialog returns with no status message.
            if (file is null)
            {
                return;
            }

            var path = file.TryGetLocalPath();
            if (string.IsNullOrWhiteSpace(path))
            {
                StatusMessage = "Export could not start because the save location is unavailable.";
                return;
            }

            // The chosen path is normalised once and used both for writing and for the file name
            // in the status.
            var exported = BetaDataStore.EnsureLocalDataPath(path);
            try
            {
                // The outline is read again from disk and loaded through JsonOutlineAdapter. The
                // reading manuscript, story projection, banking and diagnostics below all derive
                // from this one load.
                var outlinePath = BetaDataStore.EnsureLocalDataPath(SelectedProject.Project.StoryOutlinePath);
                var outlineLoad = new JsonOutlineAdapter().Load(File.ReadAllBytes(outlinePath));
                var reading = ReadingManuscript.FromOutline(outlineLoad);
                var projection = StoryProjection.FromAnalysis(Analysis, outlineLoad);
                // Fine landings and fine orphans both pass through BanksRoleAsFineFacet before
                // export.
                var fineLandings = BetaMetricModel.BanksRoleAsFineFacet(projection.MaterializeFineLandings(outlineLoad), outlineLoad);
                var fineOrphans = BetaMetricModel.BanksRoleAsFineFacet(projection.MaterializeFineOrphans(outlineLoad), outlineLoad);
                var banking = KeyBeatBankingHost.Compose(projection, outlineLoad);
                var diagnostics = StoryAssemblyDiagnostics.Compose(projection, outlineLoad);
                // With no selected beta, the group id is null and the group-scoped lists (feedback
                // sheets and review responses) are exported empty. Questions, groups, question
                // sets and reviews are always exported whole.
                var group = SelectedBeta is null ? null : _betaGroups.Get(SelectedBeta.Id);
                var json = BetaChartSourceExport.Json(new BetaChartSourceExport(
                    Export.NewExportedAt(),
                    _outlineSaveCounter.ChangeId,
                    Analysis,
                    BuildTaggedViewings(Analysis),
                    BuildTaggedFeedback(Analysis),
                    BuildTaggedStoryViewings(reading, Analysis, outlineLoad),
                    BuildTaggedOrphans(Analysis),
                    fineLandings,
                    fineOrphans,
                    banking,
                    diagnostics,
                    reading,
                    BuildMetricSnapshot(),
                    Analysis.DrawnLine,
                    SelectedProject.Project.StoryOutlinePath,
                    SelectedProject.Project.FilePath,
                    group?.Id,
                    _betaQuestions.List(),
                    _betaGroups.List(),
                    group is null ? [] : _betaFeedbackSheets.List(group.Id),
                    _betaQuestionSets.List(),
                    _betaReviews.List(),
                    group is null ? [] : _betaReviewResponses.List(group.Id)));
                // File.WriteAllText replaces any existing file at the chosen path.
                File.WriteAllText(exported, json);
                StatusMessage = $"Exported analysis JSON to {Path.GetFileName(exported)}.";
            }
            catch (Exception exception)
            {
                // Any failure in loading, composing or writing becomes a status such as "Project
                // analysis export failed: IOException: …"; nothing is rethrown.
                StatusMessage = $"Project analysis export failed: {exception.GetType().Name}: {exception.Message}";
            }
        }

        /// <summary>
        /// Loads sample feedback sheets and, when a known group id is given, writes them into that
        /// group first. Showing the merged sheets is then wrapped in an undoable command.
        /// </summary>
        [RelayCommand]
        public async Task LoadSampleFeedback(Guid? groupId)
        {
            // A null sample means the sample data could not be built; the command stops with a
            // status message.
            var sample = await BetaFeedbackSampleData.CreateAsync(_projectService);
            if (sample is null)
            {
                StatusMessage = "The Gatsby sample is not available.";
                return;
            }

            // An id that matches no group in the open project is ignored without a message; the
            // sample is still displayed below.
            if (groupId is not null)
            {
                var group = SelectedProject?.BetaFeedbackGroups.FirstOrDefault(candidate => candidate.Id == groupId.Value);
                if (group is not null)
                {
                    // The group is selected in both the group store and the project before its
                    // sheets are replaced and saved, so the replace and save act on this group.
                    _betaGroups.Select(group.Id);
                    _ = SelectedProject!.SelectBetaFeedbackGroup(group.Id);
                    _ = SelectedProject.ReplaceBetaFeedbackGroupSheets(sample.Sheets);
                    await SelectedProject.SaveBetaFeedbackGroupSheets();
                    foreach (var sheetPath in sample.SheetPaths)
                    {
                        group.AddImportedSheetToShelf(sheetPath);
                    }
                }
            }

            IReadOnlyList<BetaFeedbackSheetFile> displayed;
            // With no project, the sample alone is displayed. Otherwise it is merged with the
            // project's existing sheets, stored back and saved. The first sample path is selected,
            // or an empty string when the sample has none.
            if (SelectedProject is null)
            {
                displayed = sample.Sheets;
            }
            else
            {
                displayed = MergeBetaFeedbackSheets(SelectedProject.BetaFeedbackSheets, sample.Sheets);
                _ = SelectedProject.ReplaceBetaFeedbackSheets(displayed);
                SelectedProject.SelectBetaFeedbackFile(sample.SheetPaths.FirstOrDefault() ?? string.Empty);
                await SelectedProject.SaveBetaFeedbackGroupSheets();
            }
            // The project-side replacement and saves above run once, outside the command. Undo and
            // redo re-run only this apply/revert pair.
            _ = CommandHistory.Execute(new CommandCore.MutationCommand(
                category: EntryCategory.Import,
                label: "load sample feedback data",
                apply: () =>
            {
                // Apply pushes the displayed sheets into feedback and into a report built from
                // them. It then refreshes the selected group's chart from that group's own count,
                // phase and stranger count, with the first sample path.
                ApplyBetaFeedback(displayed);
                ApplyBetaData(BetaReport.FromSheets(displayed));
                var chartGroup = SelectedBeta;
                if (chartGroup is not null)
                {
                    ApplyGroupBetaFeedback(chartGroup, chartGroup.SheetCount, chartGroup.Phase, chartGroup.StrangerCount, sample.SheetPaths.FirstOrDefault());
                }
                RefreshBetaDashboards();
                },
                revert: () =>
                {
                    if (SelectedProject is not null)
                    {
                        // Revert empties the project's sheet list and starts the save without
                        // awaiting it. It then zeroes the group's chart state, passing null phase
                        // and path.
                        _ = SelectedProject.ReplaceBetaFeedbackSheets([]);
                        _ = SelectedProject.SaveBetaFeedbackGroupSheets();
                    }
                    ApplyBetaFeedback([]);
                    ApplyBetaData(BetaReport.FromSheets([]));
                    var chartGroup = SelectedBeta;
                    if (chartGroup is not null)
                    {
                        ApplyGroupBetaFeedback(chartGroup, 0, null, 0, null);
                    }
                    RefreshBetaDashboards();
                }));
            // The count shown is the number of sheets in the sample itself, not the merged list.
            StatusMessage = $"Loaded {sample.Sheets.Count} sample beta feedback entries.";
        }

        /// <summary>
        /// Tries the Phase 3 sample folder first, with its response-attaching hook. The second
        /// folder is tried only when the first yields no sheets.
        /// </summary>
        private IReadOnlyList<BetaFeedbackSheetFile> LoadAvailableBetaFeedbackSample()
        {
            var sheets = TryLoadBetaFeedbackSample("SamplePhase3FeedbackData", "Phase 3 feedback data", AttachPhase3SampleResponses);
            if (sheets.Count > 0)
            {
                return sheets;
            }

            return TryLoadBetaFeedbackSample("SampleGreatGatsbyFeedbackData", "Great Gatsby feedback data");
        }

        /// <summary>
        /// Looks for a folder named dataName under three roots, in order: the app base directory,
        /// the current directory, and four levels above the current directory. The first root that
        /// holds the folder is imported and returned. With no match, the result is an empty list.
        /// </summary>
        private IReadOnlyList<BetaFeedbackSheetFile> TryLoadBetaFeedbackSample(string dataName, string displayName, Action<IReadOnlyList<BetaFeedbackSheetFile>>? afterSave = null)
        {
            try
            {
                var candidateRoots = new[]
                {
                    new DirectoryInfo(System.AppDomain.CurrentDomain.BaseDirectory),
                    new DirectoryInfo(Environment.CurrentDirectory),
                    new DirectoryInfo(Path.Combine(Environment.CurrentDirectory, "..", "..", "..", ".."))
                };
                // Roots that do not exist are filtered out before any path is combined.
                foreach (var root in candidateRoots.Where(root => root.Exists))
                {
                    var path = Path.Combine(root.FullName, dataName);
                    if (!Directory.Exists(path))
                    {
                        continue;
                    }

                    var source = FileCreationCore.File.Of(dataName, path);
                    // The import service needs the concrete EmanationStore<BetaReport,
                    // ProjectActor>; any other store kind skips this root.
                    if (_betaData is not EmanationStore<BetaReport, ProjectActor> beta)
                    {
                        continue;
                    }
                    // The service is given the beta, sheet and group stores, plus a function that
                    // names the folder's "_round2-samples-with-responses" subfolder.
                    var service = new BetaImportService(
                        beta,
                        _betaFeedbackSheets,
                        _betaFeedbackGroups,
                        () => Path.Combine(path, "_round2-samples-with-responses"));
                    // A non-empty report message is shown, but it does not stop the load that
                    // follows.
                    var report = service.ImportFolder(source, null);
                    if (!string.IsNullOrWhiteSpace(report.Message))
                    {
                        StatusMessage = report.Message;
                    }

                    // Only complete feedback from the last reload is kept, and the optional hook
                    // sees that same filtered list before it is returned.
                    var sheets = CompleteFeedbackOnly(service.ReloadLast());
                    afterSave?.Invoke(sheets);
                    return sheets;
                }
            }
            catch (FileNotFoundException exception)
            {
                StatusMessage = exception.Message;
            }
            catch (IOException exception)
            {
                StatusMessage = exception.Message;
            }

            return [];
        }

        /// <summary>
        /// Appends reader responses to each sample sheet that has a response file. Sheets without a
        /// file are kept unchanged, and the changed list is saved once.
        /// </summary>
        private void AttachPhase3SampleResponses(IReadOnlyList<BetaFeedbackSheetFile> sheets)
        {
            // With no project or no sheets there is nothing to attach, and nothing is saved.
            if (SelectedProject is null || sheets.Count == 0)
            {
                return;
            }

            var updated = new List<BetaFeedbackSheetFile>();
            var changed = false;
            var folder = SelectedProject.SelectedFeedbackGroupFolder;
            var responsesRoot = Path.Combine(folder, "_round2-samples-with-responses");
            foreach (var sheet in sheets)
            {
                var name = Path.GetFileNameWithoutExtension(sheet.FilePath);
                // The response file is looked up first at folder/<sheet
                // name>/questions-with-first-reader-responses.json, then under the
                // _round2-samples-with-responses subfolder; for example, sheet r1.json looks for
                // r1/… in both places.
                var responsePath = Path.Combine(folder, name, "questions-with-first-reader-responses.json");
                if (!File.Exists(responsePath))
                {
                    responsePath = Path.Combine(responsesRoot, name, "questions-with-first-reader-responses.json");
                }

                if (!File.Exists(responsePath))
                {
                    updated.Add(sheet);
                    continue;
                }

                // Files over 1,000,000 bytes throw FileLoadException. That type derives from
                // IOException, so when this runs as TryLoadBetaFeedbackSample's hook, the caller's
                // IOException handler turns it into a status message.
                const int limit = 1_000_000;
                byte[] bytes;
                using (var stream = File.OpenRead(responsePath))
                {
                    if (stream.Length > limit)
                    {
                        throw new FileLoadException("A sample response file is larger than 1 MB.", responsePath);
                    }

                    bytes = new byte[stream.Length];
                    var read = 0;
                    // Stream.Read may return fewer bytes than asked, so reading repeats until the
                    // buffer is full. A zero return ends the loop early.
                    while (read < bytes.Length)
                    {
                        var count = stream.Read(bytes, read, bytes.Length - read);
                        if (count == 0)
                        {
                            break;
                        }

                        read += count;
                    }
                }

                var responses = BetaAnnotationCheck.Materialize(bytes, sheet.FilePath, sheet.Path, sheet.BetaGroupId);
                // A new sheet record copies every field of the old one and changes only
                // Annotations, which become the old annotations followed by the materialized
                // responses.
                updated.Add(new BetaFeedbackSheetFile(
                    sheet.FilePath,
                    sheet.Path,
                    sheet.Meta,
                    sheet.Groups,
                    sheet.Questions,
                    sheet.PlotlessBeats,
                    sheet.ProjectId,
                    sheet.BetaGroupId,
                    sheet.AnnotationRepairs,
                    sheet.StraySurveyResponses,
                    sheet.Removed,
                    [.. sheet.Annotations, .. responses],
                    sheet.SectionGuides));
                changed = true;
            }

            // The save runs only if at least one sheet got responses. The whole updated list is
            // saved under the first sheet's FilePath.
            if (changed)
            {
                SelectedProject.SaveBetaFeedbackSheetsForPath(updated[0].FilePath, updated);
            }
        }

        /// <summary>
        /// Deletes the selected readers group after a confirmation dialog. The deletion is an
        /// undoable state change that keeps a clone of the group for restoring.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanDeleteFeedbackGroup))]
        public async Task DeleteFeedbackGroup()
        {
            // A true result from CloseReviewBeforeLeaving stops the deletion here, before any
            // group lookup.
            if (CloseReviewBeforeLeaving())
            {
                return;
            }

            var group = _betaGroups.Selected();
            // The group selected in the group store must also be present in the project's feedback
            // groups; otherwise nothing is deleted.
            if (SelectedProject is null || group is null || !SelectedProject.BetaFeedbackGroups.Any(candidate => candidate.Id == group.Id))
            {
                StatusMessage = "No readers group is selected.";
                return;
            }

            var result = await Deletion.ConfirmGroupHasBeenDeleted(
                WindowCommands?.WindowFor(this),
                $"Delete {SelectedProject.SelectedGroupTitle}?",
                $"This removes {SelectedProject.SelectedGroupTitle} and {SelectedProject.SelectedGroupFileName} from this project.");
            // A false result from the dialog leaves the group in place and reports the cancel.
            if (!result)
            {
                StatusMessage = "Deletion canceled.";
                return;
            }

            var selected = FindBetaSheet(group, SelectedProject.SelectedBetaFeedbackFilePath);
            // The selection is cleared before the command runs, so no view keeps pointing at the
            // group being removed.
            ClearSelection();
            // group.Clone() is kept as the before state and null as the after state. Apply removes
            // the group with the given state's id from the group store and the project. Revert
            // upserts the stored group back into the feedback group store.
            _ = CommandHistory.Execute(new CommandCore.StateChangeCommand<BetaFeedbackGroupSheets?>(
                before: group.Clone(),
                after: null,
                apply: sheets => {
                _betaGroups.Remove(sheets!.Id);
                _ = SelectedProject.DeleteBetaFeedbackGroup(sheets.Id);
                },
                revert: sheets => {
                _betaFeedbackGroups.Upsert(sheets!);
                // Revert adds the group to the project list only if it is missing, so an undo
                // never leaves two entries with one id.
                if (!SelectedProject.BetaFeedbackGroups.Any(candidate => candidate.Id == sheets!.Id))
                {
                    SelectedProject.BetaFeedbackGroups.Add(sheets!);
                }
                // After the group store reloads and the group is reselected, Resync runs before
                // the sheet selection below reads SelectedBeta.
                _betaGroups.Reload();
                _ = SelectedProject.SelectBetaFeedbackGroup(sheets.Id);
                Resync();
                // With no selected beta, the file selection is set to an empty string; otherwise
                // it is set to the beta's selected break sheet path.
                _ = SelectedBeta is null
                    ? SelectedProject.SelectBetaFeedbackFile(string.Empty)
                    : SelectedProject.SelectBetaFeedbackFile(SelectedBeta.SelectedBreakSheetPath!);
                var selected = SelectedBeta is null
                    ? null
                    : FindBetaSheet(SelectedBeta, SelectedProject.SelectedBetaFeedbackFilePath);
                if (SelectedBeta is not null)
                {
                    // The restored sheet is applied with markDirty: false, and only when a beta is
                    // selected.
                    ApplyPersistedSheetFile(SelectedBeta, selected, markDirty: false);
                }
                RefreshBetaDashboards();
                StatusMessage = "Readers group restored.";
                }));
        }
        
        /// <summary>
        /// Creates a readers group whose folder is Sheets/Readers next to the project file, as an
        /// undoable command.
        /// </summary>
        [RelayCommand]
        public void CreateFeedbackGroup()
        {
            if (SelectedProject is null)
            {
                StatusMessage = "Open a project before creating a readers group.";
                return;
            }

            if (CloseReviewBeforeLeaving())
            {
                return;
            }

            var title = "Readers group";
            // When the project file path has no directory part, the current working directory is
            // used as the root.
            var root = Path.GetDirectoryName(SelectedProject.Project.FilePath) ?? Directory.GetCurrentDirectory();
            var folder = Path.Combine(root, "Sheets", "Readers");
            // Counts as existing only when the folder is there and holds at least one entry. It is
            // measured before apply runs and picks the final status message.
            var folderExists = Directory.Exists(folder) && Directory.EnumerateFileSystemEntries(folder).Any();
            _ = CommandHistory.Execute(new CommandCore.MutationCommand(
                category: EntryCategory.Beta,
                label: StructureChangeHistory.AddedSomething("readers group"),
                apply: () =>
            {
                // Apply throws InvalidOperationException when NextChangeTarget gives no value, so
                // no group is added without a change id.
                _ = NextChangeTarget(out var add) ?? throw new InvalidOperationException("Readers group target needs a change id.");
                // The group is added to the feedback group store with the change target, created
                // on the project side and then selected, before the unsaved-changes prompt is
                // primed and views refresh.
                var sheets = _betaFeedbackGroups.Add(title, folder, add);
                _ = SelectedProject.CreateBetaFeedbackGroup(title, folder);
                _betaGroups.Select(sheets.Id);
                PrimeUnsavedChangesConfirmation();
                RefreshProjectBetaFeedbackSelection();
                RefreshBetaData();
                RefreshBetaDashboards();
                RaisePropertyChanged(nameof(Sheets));
                },
                revert: () =>
                {
                    // Undo finds the group by its folder path. That is the last group using this
                    // folder, which is the one this command added.
                    var group = SelectedProject.BetaFeedbackGroups.Last(candidate => string.Equals(candidate.SheetsFolderPath, folder, StringComparison.OrdinalIgnoreCase));
                    _betaGroups.Remove(group.Id);
                    _ = SelectedProject.DeleteBetaFeedbackGroup(group.Id);
                    RefreshProjectBetaFeedbackSelection();
                    RefreshBetaData();
                    RefreshBetaDashboards();
                    RaisePropertyChanged(nameof(Sheets));
                    PrimeUnsavedChangesConfirmation();
                }));
            // The message depends only on the earlier folder check; the same folder is used either
            // way.
            StatusMessage = folderExists ? "Readers group tracker already exists." : "Readers group tracker created.";
        }

        /// <summary>
        /// Beats for one staff, restricted to the matched reader's story run.
        /// </summary>
        public IReadOnlyList<BeatView>? BetaTimelineBeats(Guid staffId) =>
            BetaTimelineBeatsFor(staffId, MatchedReaderStoryRunId);

        /// <summary>The writer's timeline carriers, for mapping a sheet's
        /// reader-resolved overlay panel book back to its `BeatId`s. Sheets key
        /// note focuses by reader id, so two writers who both added a "Close-up"
        /// or "Montage Round" share one reader card; the overlay's `BeatId`
        /// points each focus back at the right writer's carrier inside it.</summary>
        public IReadOnlyList<BeatView>? BetaTimelineBeatsForViewport(Guid staffId, Avalonia.Rect viewport)
        {
            // BindStoryGeometry runs first so _beats matches the current geometry. A null _beats
            // gives null, not an empty list, and a beat is kept when its staff matches and its
            // area overlaps the viewport.
            BindStoryGeometry();
            return _beats?.Where(beat => beat.Staff?.Id == staffId && HitField.OverlapsRoute(
                beat.Area, viewport)).ToList();
        }

        /// <summary>
        /// Returns null when the story run has no range in the geometry.
        /// </summary>
        public IReadOnlyList<BeatView>? AttentionTimelineBeatsForStory(Guid storyRunId)
        {
            BindStoryGeometry();
            var range = _storyGeometry?.RangeFor(storyRunId);
            // A beat is kept only if it has a staff, lies in the run's range, has a resolvable
            // note and its area intersects the range's area.
            return range == null
                ? null
                : _beats?.Where(beat => beat.Staff is not null
                    && IsBeatInRange(beat, range.Value)
                    && HasResolvableNote(beat) && range.Value.Area.Intersects(beat.Area))
                    .ToList();
        }

        /// <summary>
        /// After a reviewed sheet changes, the chart's interval area is pinned to the matched
        /// reader's route when that area is known and non-empty. Then the chart data, beat areas
        /// and attention projection are all refreshed.
        /// </summary>
        private void VoucherReviewedSheetChange()
        {
            BindStoryGeometry();
            var routeId = MatchedReaderStoryRunId;
            if (Chart != null && _storyGeometry != null && routeId.HasValue
                && _storyGeometry.Areas.TryGetValue(routeId.Value, out var routeArea)
                && !routeArea.IsEmpty)
            {
                // The provider ignores its argument and always returns the captured route area.
                Chart.IntervalAreaProvider = _ => routeArea;
            }

            // The generation is bumped and the data cache cleared before the rebuild is scheduled,
            // so the rebuild starts from empty data.
            _chartGeneration++;
            ClearCached(CacheScope.Data);
            ScheduleRebuild(ChartRefreshKind.Data);
            ScheduleBeatAreas();
            AttentionProjectionRevision++;
            RaiseAttentionProjectionCommands();
        }

        /// <summary>
        /// Compares route ids only; a null id on both sides counts as current, which is how the
        /// Author row matches.
        /// </summary>
        private bool IsCurrentTimelineSlice(BetaCompareTimelineSliceChoice choice) =>
            choice.StoryRouteId == _compareTimelineSliceRouteId;

        public void ChooseBetaTimelineSlice(BetaCompareTimelineSliceChoice choice)
        {
            // Choosing the row already in force must not reload the timeline: an
            // idempotent set that rebuilds the chart reads as a jump, re-entering
            // the user's own role. The named go-to verbs (`ShowAuthorTimeline` /
            // `ShowMatchedReaderTimeline`) stay unconditional; only the slice
            // combo's set is guarded.
            if (IsCurrentTimelineSlice(choice))
            {
                return;
            }

            // The route id is stored before the slice kind is derived from it: null means Author
            // and any id means MatchedReader.
            _compareTimelineSliceRouteId = choice.StoryRouteId;
            BetaTimelineSlice = choice.StoryRouteId is null ? BetaTimelineSlice.Author : BetaTimelineSlice.MatchedReader;
            BindStoryGeometry();
            var routeId = MatchedReaderStoryRunId;
            // The interval window moves only when the matched route has a non-empty area;
            // otherwise the chart keeps its current window.
            if (Chart != null && _storyGeometry != null && routeId.HasValue && _storyGeometry.AreaFor(routeId.Value) is { IsEmpty: false } area)
            {
                Chart.SetIntervalWindow(area);
            }

            _chartGeneration++;
            ClearCached(CacheScope.Data);
            // UpdateChartCommand re-checks CanExecute because the slice it depends on has changed.
            UpdateChartCommand.NotifyCanExecuteChanged();
            ScheduleRebuild(ChartRefreshKind.Data);
            ScheduleBeatAreas();
            AttentionProjectionRevision++;
            RaiseAttentionProjectionCommands();
        }

        /// <summary>
        /// Builds the slice list: an "Author" entry with no route, then, for each group in
        /// case-insensitive title order, a header and one entry per alternative run. For example,
        /// groups A and B with two runs each give 7 entries: Author, A header, 2 runs, B header, 2
        /// runs.
        /// </summary>
        public async Task<IReadOnlyList<BetaCompareTimelineSliceChoice>> ResolveBetaTimelineSliceChoicesAsync()
        {
            var choices = new List<BetaCompareTimelineSliceChoice> { new("Author", null) };
            foreach (var group in BetaFeedbackGroups.OrderBy(group => group.Title, StringComparer.OrdinalIgnoreCase))
            {
                void Add(BetaFeedbackSheetFile sheet, List<BetaCompareTimelineSliceChoice> target)
                {
                    // Metric Story Assembly does not emit any writer's tracker: only the routes it
                    // actually produced (the reader's own and auto-detected tracks) are addressable.
                    if (sheet.Questions.StoryViewingState is not { AlternativeRuns.Length: > 0 } viewing)
                    {
                        return;
                    }

                    target.AddRange(viewing.AlternativeRuns.Select(run => new BetaCompareTimelineSliceChoice(run.Readings, run.Run.RunId)));
                }

                // A group is skipped unless the store can look up its report, the report is
                // present, and a complete sheet exists for the report's sheet id.
                if (_betaData is not IEmanationStore<BetaReport> betaStore
                    || !betaStore.TryGetSheet(group.Id, out var reportMaybe)
                    || reportMaybe is not Parameter.Some<BetaReport> someReport
                    || !_betaFeedbackSheets.TryGetCompleteSheet(group.Id, someReport.Context.SheetId, out var loadedSheet))
                {
                    continue;
                }

                var groupChoices = new List<BetaCompareTimelineSliceChoice>();
                Add(loadedSheet, groupChoices);
                // Groups whose sheet yields no alternative runs add no header either.
                if (groupChoices.Count > 0)
                {
                    // The first header is added while only "Author" is in the list (count 1), so
                    // it is marked Primary and later headers Secondary. Its label is "title /
                    // readings" and it carries no route id.
                    choices.Add(new BetaCompareTimelineSliceChoice($"{group.Title} / {loadedSheet.Readings}", null, choices.Count == 1 ? MembershipState.Primary : MembershipState.Secondary));
                    // Run entries are copied with their state set to Tertiary to mark them as
                    // children of the header above.
                    choices.AddRange(groupChoices.Select(choice => choice with { State = MembershipState.Tertiary }));
                }
            }

            return choices;
        }

        /// Group metrics are phase facts and no-note facts, not reader choices.
        /// They owe every no-note tracker (no cap) and the same settled phase rule.
        public async Task<GroupMetric?> GroupMetricSubjectAsync(Guid groupId)
        {
            // Assumes a project is open. An unknown group id gives null.
            if (SelectedProject!.BetaFeedbackGroups.FirstOrDefault(group => group.Id == groupId) is not { } group)
            {
                return null;
            }

            // Grid-backed: derived from the reader sheets, no Viewing emanation.
            var viewings = betaViewings.ForGroup(group);
            // Only complete reader sheets that are usable and shared by another reader are judged.
            var judgeableSheets = group.CompleteReaderSheets().Where(sheet => sheet.IsUsableFeedbackSharedByAnotherReader).ToArray();
            // All is true on an empty sequence, which is why phaseComplete also needs at least one
            // judgeable sheet.
            var square = judgeableSheets.All(sheet => viewings.TrackerFor(sheet.Readings) is not null);
            var readers = new HashSet<Guid>(judgeableSheets.Select(sheet => sheet.Readings));
            // Readings are kept only when their run derives from one of the judged readers.
            var readings = viewings.Materialized.Where(reading => readers.Contains(reading.Run.DerivationOf ?? default)).ToArray();
            // For example, 3 judged sheets, each with a tracker, and 3 matching readings make the
            // phase complete; 2 readings do not.
            var phaseComplete = square && judgeableSheets.Length > 0 && readings.Length == judgeableSheets.Length;
            // Each primary reading's path is tokenized against the current Analysis to build the
            // versioning diagnostics passed to the metric.
            var context = ImmutableVersioning.OnlyPrimaryGenerationDiagnostics(StoryForkCatalog.Versioning(viewings.Primary, reading => StoryRun.Tokenize(Analysis, reading.Path)));
            return new GroupMetric(group.Id, Analysis, readings, _chartSettings, _settings.LegacyAlignment, phaseComplete, BetaPhaseRule.NoteFreedom(group, BetaImportData.AllFull, false), OrphanLabelComparer, context);
        }

        /// <summary>
        /// Moves to the next story. If that fails and the next story is marked missing, its sheet
        /// name is reported; otherwise the view fits everything. The empty first branch means a
        /// successful move needs nothing more.
        /// </summary>
        public void BrowseTimeline()
        {
            if (TryNextStory(1))
            {
            }
            else if (NextStory is { Missing: true })
            {
                ReportMissing(NextStory.SheetName);
            }
            else
            {
                FitAll();
            }
        }

        /// <summary>
        /// Opening review revision files takes precedence. Rollback changes are ignored, and any
        /// other kind syncs the revision token and asks the reviewback to reload.
        /// </summary>
        public async Task SyncRevisionAsync(StoryRevisionChange change)
        {
            if (await TryOpenReviewRevisionFilesAsync(change))
            {
                return;
            }

            if (change.Kind == StoryRevisionChangeKind.Rollback)
            {
                return;
            }

            SyncRevision(StoryRevisionToken.From(change));
            ReloadReviewbackForRevision?.Invoke();
        }

        /// <summary>
        /// True only when a reviewback path is open, the change is an Export and the core open
        /// succeeds. The &amp;&amp; chain means the core call runs only when both earlier checks
        /// pass, and the result is wrapped synchronously.
        /// </summary>
        private Task<bool> TryOpenReviewRevisionFilesAsync(StoryRevisionChange change) =>
            Task.FromResult(!string.IsNullOrWhiteSpace(OpenReviewProjectPath) && change.Kind == StoryRevisionChangeKind.Export && TryOpenReviewRevisionFilesCore(change));

        [RelayCommand]
        public void AddSheetQuestion() => AddSheetReaderQuestion(SheetAuthoredQuestion());

        /// <summary>
        /// A null set is ignored; otherwise the template is appended with the "Manual template
        /// insert" label.
        /// </summary>
        [RelayCommand]
        public void InsertQuestionTemplateSet(BetaQuestionTemplateSet? set)
        {
            if (set is not null)
            {
                ApplyQuestionTemplateSet(set, QuestionTemplateInsertMode.Append, "Manual template insert");
            }
        }

        public bool CanInsertQuestionTemplateSet(BetaQuestionTemplateSet? set)
        {
            // Uses the authored section's questions, or an empty list when that section is absent,
            // as the base for the check.
            var questions = sheetQuestions.Sections.Value
                .FirstOrDefault(current => current.Id == AuthoredQuestionSectionId)?.Questions.Value ?? [];
            return BetaReaderSheet.CanInstantiateTemplates(set, questions);
        }

        /// <summary>
        /// Opens a review file in Matched reading mode and shows the timeline. Every lookup must
        /// succeed and the settled evaluation must advance; otherwise only the reload-failed event
        /// fires.
        /// </summary>
        private void OpenReviewFileForEditing(string filePath)
        {
            if (CurrentOpenProject is not IEmanationsScope<BetaProjectComposition> granulars
                || !granulars.TryOpenDocumentById(filePath, out _)
                || !_betaFeedbackSheets.TryGetCompleteSheet(filePath, out _)
                || SelectedProject is null
                || SelectedBeta is null)
            {
                OpenReviewPreviewReloadFailed?.Invoke();
                return;
            }

            // The same settled read the grid's viewing was derived through: the
            // just-opened copy does not replace this verdict.
            var settled = StorySheetEvaluations.Get(filePath);
            if (!StorySheetEvaluations.AdvancesSettledReading(settled))
            {
                OpenReviewPreviewReloadFailed?.Invoke();
                return;
            }

            // Resetting the route id to null and the slice to Author together keeps
            // IsCurrentTimelineSlice in agreement with the slice on screen.
            _compareTimelineSliceRouteId = null;
            BetaTimelineSlice = BetaTimelineSlice.Author;
            ReadingMode = ProjectReadingMode.Matched;
            // The attention package is built from the settled sheet, its published reading and its
            // diagnostics, and the revision is bumped so views pick it up.
            AttentionPackage = AttentionPackage.FromAnnotations(
                SheetNoteSource.FromSheet(settled.Sheet, settled.Reading.Published, settled.Diagnostics),
                progressionModel: settled.ProgressionModel);
            AttentionProjectionRevision++;
            // `_loadedBetaSheet` no longer lives past a rebuild (a greedy rise under a
            // sheet without a `~` line adds a grandchild, moving every shared tag), so
            // focus now names the anchor file this opened sheet came from.
            FocusedSheetFilePath = filePath;
            ShowTimelineSection();
        }

        [RelayCommand]
        public void RemoveSheetQuestion(BetaReaderQuestionVm? question)
        {
            if (question is null)
            {
                return;
            }

            // Finds the section holding the question. With none, the before list is empty and the
            // authored section id is used instead.
            var section = sheetQuestions.Sections.Value.FirstOrDefault(current => current.Questions.Value.Contains(question));
            var before = section?.Questions.Value.ToArray() ?? [];
            // Apply and revert share the same setter, which writes whichever list it is handed
            // into the section: the list without the question, or the saved original.
            _ = CommandHistory.Execute(new CommandCore.StateChangeCommand<IReadOnlyList<BetaReaderQuestionVm>>(
                before,
                before.Where(current => current != question).ToArray(),
                questions => SetSheetSectionQuestions(section?.Id ?? AuthoredQuestionSectionId, questions),
                questions => SetSheetSectionQuestions(section?.Id ?? AuthoredQuestionSectionId, questions)));
        }
        
        [RelayCommand]
        public void DismissResumeReviewHint()
        {
            // Storing "1" under the hint key records the dismissal, and raising the property hides
            // the hint.
            _storage.Set(DismissResumeHintKey, "1");
            RaisePropertyChanged(nameof(ShowResumeReviewHint));
        }
        
        [RelayCommand]
        public void DismissAnnotateReviewHint()
        {
            // Same pattern as the resume hint, under its own key.
            _storage.Set(DismissAnnotateHintKey, "1");
            RaisePropertyChanged(nameof(ShowAnnotateReviewHint));
        }

        [RelayCommand]
        public async Task OpenReviewProject()
        {
            // The positional pattern (_, _) fails for a null project, so this guards both a
            // missing project and a missing reviewback id.
            if (SelectedProject is not (_, _) || string.IsNullOrWhiteSpace(ReviewProject?.ProjectId))
            {
                StatusMessage = "Create a reviewback before resuming.";
                return;
            }

            await OpenReviewProjectById(ReviewProject.ProjectId!);
        }

        [RelayCommand(CanExecute = nameof(CanPreviewReviewProject))]
        public async Task PreviewReviewProject()
        {
            // Same guard as OpenReviewProject, with a message telling how a reviewback is created.
            if (SelectedProject is not (_, _) || string.IsNullOrWhiteSpace(ReviewProject?.ProjectId))
            {
                StatusMessage = "Create a reviewback by opening finished reviews.";
                return;
            }

            await PreviewReviewProjectById(ReviewProject.ProjectId);
        }

        [RelayCommand(CanExecute = nameof(CanExportViewerArtifact))]
        public async Task ExportViewerArtifact()
        {
            // Needs a deconstructable project, a known outline path and an artifact on the review
            // project before the save picker opens.
            if (SelectedProject is not (_, var outline) || _outlinePath is null || ReviewProject?.Artifact is null)
            {
                StatusMessage = "Reviewback details are unavailable right now.";
                return;
            }

            var window = WindowCommands?.WindowFor(this);
            if (window is null)
            {
                StatusMessage = "Export could not start because the editor window is not connected.";
                return;
            }

            // The default name is built from the review's creation time, or from the current UTC
            // time when it has none.
            var defaultName = BetaViewerArtifactFileNames.DefaultPackageFileName(ReviewProject.CreatedAt ?? DateTimeOffset.UtcNow);
            var file = await window.StorageProvider.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions
            {
                Title = "Export reviewback",
                SuggestedFileName = defaultName,
                DefaultExtension = ".json",
                FileTypeChoices =
                [
                    new Avalonia.Platform.Storage.FilePickerFileType("Elvoro reviewback JSON")
                    {
                        Patterns = ["*.json"]
                    }
                ]
            });

            // A cancelled dialog or a non-local location ends the export silently.
            var path = file?.TryGetLocalPath();
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            var exported = BetaDataStore.EnsureLocalDataPath(path);
            ProjectCommandResult result;
            try
            {
                // Falls back to the default package name if normalising produced an empty path.
                var requestedPath = string.IsNullOrWhiteSpace(exported)
                    ? BetaViewerArtifactFileNames.DefaultPackageFileName(ReviewProject.CreatedAt ?? DateTimeOffset.UtcNow)
                    : exported!;
                result = await _projectService.ExportBetaViewerArtifactAsync(new ExportBetaViewerArtifactCommand(
                    ProjectPath: SelectedProject.Project.FilePath,
                    OutputPath: requestedPath,
                    Artifact: ReviewProject.Artifact,
                    NoteCount: ReviewProject.NoteCount,
                    RevisionToken: GetPrimaryOutlineRevisionToken()));
            }
            catch (Exception exception) when (!IsHostCancellation(exception))
            {
                LogError(exception);
                StatusMessage = ProductionText.ReviewbackExportFailed;
                return;
            }

            // On success the status names only the file, not its full path.
            StatusMessage = result.Success
                ? ProductionText.SaveContext(Path.GetFileName(exported!))
                : ProductionText.ReviewbackExportFailed;
        }

        [RelayCommand]
        public async Task ImportReviewResponses()
        {
            if (ReviewProject is null || SelectedProject is not (var selectedProject, _))
            {
                StatusMessage = "Create a reviewback before importing responses.";
                return;
            }

            var window = WindowCommands?.WindowFor(this);
            if (window is null)
            {
                StatusMessage = "Import could not start because the editor window is not connected.";
                return;
            }

            var results = await window.StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
            {
                Title = "Import reviewer responses",
                AllowMultiple = false,
                FileTypeFilter =
                [
                    new Avalonia.Platform.Storage.FilePickerFileType("Elvoro reviewback JSON")
                    {
                        Patterns = ["*.json"]
                    }
                ]
            });
            var file = results?.FirstOrDefault();
            var path = file?.TryGetLocalPath();
            // A status message is set only when a file was picked but has no local path; a
            // cancelled dialog says nothing.
            if (string.IsNullOrWhiteSpace(path))
            {
                if (file is not null)
                {
                    StatusMessage = "Import could not start because responses are only available as a local file.";
                }
                return;
            }

            path = BetaDataStore.EnsureLocalDataPath(path);

            // Any staged import is accepted before the new responses are read.
            AcceptStagedImport?.Invoke();

            ProductionText.Review.ImportResult result;
            try
            {
                result = await ProductionText.Review.ImportResponses(Document, DataFolder, _settings.OutlineFormat, path);
            }
            catch (Exception exception) when (!IsHostCancellation(exception))
            {
                LogError(exception);
                StatusMessage = ProductionText.ReviewbackImportFailed;
                return;
            }

            // The import counts as failed unless it reports success and returns both its import
            // and build parts.
            if (!result.Success || result.Import is null || result.Build is null)
            {
                StatusMessage = ProductionText.ReviewbackImportFailed;
                return;
            }

            // The workspace lives under DataFolder/reviews/<review project id>. Its markup path
            // becomes the open reviewback, and the project's markup sections are loaded from that
            // file.
            var workspace = new BetaReviewWorkspacePaths(Path.Combine(DataFolder, "reviews", result.Import.ReviewProjectId));
            OpenReviewProjectPath = ProductionText.Review.ReviewbackMarkupPath(workspace.DocumentPath);
            selectedProject.Markup.Sections.HydrateFromFile(OpenReviewProjectPath);
            // The review project is rebuilt from the imported ids, creation time, note count, root
            // story node and responses JSON; the argument in sixth place is null.
            ReviewProject = new BetaReviewProjectVm(result.Import.ReviewProjectId, selectedProject.Project.ProjectId, result.Import.CreatedAt, result.Import.NoteCount, result.Build.RootStoryNodeId, null, workspace, result.Import.ResponsesJson);
            UpdateStatisticsCache();
            PublishStatistics();
            // Leftover import, scorecard, dashboard and timeline state from an earlier review is
            // cleared before the new one opens.
            ClearReviewImport?.Invoke();
            ClearReviewScorecard?.Invoke();
            ClearScorecardDashboard?.Invoke();
            ReviewTimelineReset?.Invoke();
            // For example, a note count of 5 gives "Imported 5 reply notes."; zero shows the
            // no-notes warning instead.
            StatusMessage = result.Import.NoteCount == 0
                ? ProductionText.NoNotesWarning
                : $"Imported {result.Import.NoteCount} reply notes.";
            await OpenReviewProjectById(result.Import.ReviewProjectId);
        }

        [RelayCommand(CanExecute = nameof(CanExportReviewResponses))]
        public async Task ExportReviewResponses()
        {
            // Needs an open review project with an id, a project, an outline path and a review
            // workspace under DataFolder.
            if (ReviewProject is null || SelectedProject is not (_, _) || _outlinePath is null
                || !BetaReviewWorkspacePaths.ContainsReviewWorkspace(DataFolder) || string.IsNullOrWhiteSpace(ReviewProject.ProjectId))
            {
                StatusMessage = "Open a reviewback before exporting responses.";
                return;
            }

            var window = WindowCommands?.WindowFor(this);
            if (window is null)
            {
                StatusMessage = "Export could not start because the editor window is not connected.";
                return;
            }

            // The default file name is built from the current local time.
            var defaultName = BetaViewerArtifactFileNames.DefaultResponsesFileName(DateTimeOffset.Now);
            var file = await window.StorageProvider.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions
            {
                Title = "Export reviewer responses",
                SuggestedFileName = defaultName,
                DefaultExtension = ".json",
                FileTypeChoices =
                [
                    new Avalonia.Platform.Storage.FilePickerFileType("Elvoro reviewback JSON")
                    {
                        Patterns = ["*.json"]
                    }
                ]
            });

            var path = file?.TryGetLocalPath();
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            path = BetaDataStore.EnsureLocalDataPath(path);

            ProductionText.Review.ExportResult result;
            try
            {
                // The export runs synchronously with the review id and the normalised path.
                result = ProductionText.Review.ExportResponses(new ProductionText.Review.ExportRequest(ReviewProject.ProjectId!, path));
            }
            catch (Exception exception) when (!IsHostCancellation(exception))
            {
                LogError(exception);
                StatusMessage = "Reviewer responses export failed.";
                return;
            }

            // On success the status names the exported file.
            StatusMessage = result.Success ? $"Exported {Path.GetFileName(path)}" : "Reviewer responses export failed.";
        }

        [RelayCommand]
        public void OpenGatsbyReviewSample()
        {
            // Builds a sample reviewback project under DataFolder. Null means the sample is
            // unavailable.
            var sample = BetaFeedbackSampleData.CreateGatsbyReviewbackProject(DataFolder);
            if (sample is null)
            {
                StatusMessage = ProductionText.ReviewbackSampleUnavailable;
                return;
            }

            // Opens the sample's outline, with no separate outline path.
            openReviewAt(sample.OutlinePath, OutlinePath: null);
        }
        
        [RelayCommand(CanExecute = nameof(CanMoveToPreviousReviewUnit))]
        public void PreviousReviewUnit() => MoveToActiveReviewUnit(-1, "Opened the previous review.");

        [RelayCommand(CanExecute = nameof(CanMoveToNextReviewUnit))]
        public void NextReviewUnit() => MoveToActiveReviewUnit(1, "Opened the next review.");

        [RelayCommand]
        public void ReturnToReview()
        {
            SelectedReviewTarget = null;
            RemovePreparedReviewDraft?.Invoke();
            AcceptStagedImport?.Invoke();
            ClearReviewScorecard?.Invoke();
            ClearScorecardDashboard?.Invoke();
            HideReviewScorecard();
            UpdateStatisticsCache();
            PublishStatistics();
        }

        [RelayCommand]
        public void ShowReviewOverall()
        {
            // Drops the specific target so the reader view shows the review's overall metadata,
            // with no reason text.
            SelectedReviewTarget = null;
            ShowReviewReader(ShowReviewMetadata, reason: null);
        }

        [RelayCommand]
        public async void CloseReviewProject()
        {
            if (SelectedProject is null || string.IsNullOrWhiteSpace(OpenReviewProjectPath))
            {
                StatusMessage = "Open a reviewback before closing it.";
                return;
            }

            var window = WindowCommands?.WindowFor(this);
            Elvoro.AvaloniaUI.Shell.UnsavedChangesChoice choice = CreateUnsavedChangesChoice();
            // With a remembered decision, the default choice is kept and no dialog opens. With no
            // window and no remembered decision, the default choice is used as well.
            if (rememberUnsavedChanges)
            {
                StatusMessage = rememberedDecisionStatus;
            }
            else if (window is not null)
            {
                choice = await Elvoro.AvaloniaUI.Shell.UnsavedChangesResolution.Open(window, new Elvoro.AvaloniaUI.Shell.UnsavedChangesViewModel(new Elvoro.AvaloniaUI.Shell.CloseDecision(SelectedProject.Project.Title, ProductionText.Review.ReviewerFeedback)));
            }

            // Cancel returns before any teardown, so the review stays open.
            if (choice.Decision == Elvoro.AvaloniaUI.Shell.UnsavedChangesDecision.Cancel)
            {
                StatusMessage = "Review closing canceled.";
                return;
            }

            if (choice.Decision == Elvoro.AvaloniaUI.Shell.UnsavedChangesDecision.Discard)
            {
                DeleteUnsavedReviewWorkspace();
                StatusMessage = "Review changes discarded.";
            }
            else
            {
                // A null save result stops the close with a status message, leaving the review
                // open.
                var saveResultsChoice = SaveReviewProjectBeforeClose();
                if (saveResultsChoice is null)
                {
                    StatusMessage = ProductionText.Review.ProgressUnavailable;
                    return;
                }

                var saveResults = saveResultsChoice.Value;
                if (SelectedReviewTarget is { Text: ProductionText.Review.ProjectDemo or ProductionText.Review.ProjectSample } selectedTarget)
                {
                    var note = SelectedProject.Markup.Sections.Value.FirstOrDefault();
                    // For a demo or sample target, the first markup section is converted to a
                    // response, using the other sections as context. It is saved only when
                    // conversion succeeds and the status is not Normal.
                    if (note is not null && ReviewResponseAdapter.TryConvert(note, SelectedProject.Markup.Sections.Value.Where(current => !string.Equals(current.Id, note.Id, StringComparison.OrdinalIgnoreCase)).Select(current => current.ToAppDomain()).ToArray()) is { Success: true, Response: { Status: not BetaReviewNoteStatus.Normal } response })
                    {
                        // The saved response takes its finding and prompt ids from the target. For
                        // the anchor, the plotless viewing id wins, then the story viewing id,
                        // then the response's own anchor.
                        _ = _betaReviewResponses.Save(response with
                        {
                            FindingId = selectedTarget.ReviewId,
                            PromptId = selectedTarget.ReviewResponseId,
                            AnchorId = selectedTarget.PlotlessViewingId ?? selectedTarget.StoryViewingId ?? response.AnchorId
                        });
                    }
                }

                // With at least one save, the status reports the count. A demo or sample target
                // with none reports changed explanations; otherwise the status stays as it was.
                StatusMessage = saveResults.Saved > 0
                    ? ProductionText.Review.Saved(saveResults.Saved)
                    : SelectedReviewTarget is { Text: ProductionText.Review.ProjectDemo or ProductionText.Review.ProjectSample } ? "Example explanations changed." : StatusMessage;
            }

            // Teardown clears the target, draft and scorecards, returns to Author reading mode and
            // clears the open path. It then rebuilds the reviewback projection from the stored
            // reviews and responses.
            SelectedReviewTarget = null;
            RemovePreparedReviewDraft?.Invoke();
            ClearReviewScorecard?.Invoke();
            ClearScorecardDashboard?.Invoke();
            HideReviewScorecard();
            ReadingMode = ProjectReadingMode.Author;
            OpenReviewProjectPath = null;
            UpdateReviewbackProjection(_reviews.List(), _betaReviewResponses.List());
            UpdateStatisticsCache();
            PublishStatistics();
        }

        [RelayCommand]
        public async void JumpToReviewTarget(BetaReviewScorecardRowVm? row)
        {
            if (row is null)
            {
                return;
            }

            // A writer answering to their own branch is not reading a reviewback at all:
            // no overlay, no intro, no edit state. Go up with Close; this list is how they
            // get back down, to the commence point or down a stem or a self-sheet.
            if (row.WriterBranch is { } branch)
            {
                SelectedReviewTarget = null;
                ClearReviewScorecard?.Invoke();
                ClearScorecardDashboard?.Invoke();
                HideReviewScorecard();
                ReadingMode = ProjectReadingMode.Author;
                // The branch's route id becomes the timeline slice, using the same
                // null-means-Author rule as ChooseBetaTimelineSlice.
                _compareTimelineSliceRouteId = branch.StoryRouteId;
                BetaTimelineSlice = branch.StoryRouteId is null ? BetaTimelineSlice.Author : BetaTimelineSlice.MatchedReader;
                UpdateReviewbackProjection(_reviews.List(), _betaReviewResponses.List());
                ClearCached(CacheScope.Data);
                ScheduleRebuild(ChartRefreshKind.Data);
                UpdateStatisticsCache();
                PublishStatistics();
                ShowTimelineSection();
                StatusMessage = "Every branch is an alternate path to the book you're reading. Close returns you to your own.";
                return;
            }

            // Maps the row to a target through the review project, the markup sections and the
            // markup path. A null target means the card cannot be mapped back.
            var requestedTarget = BetaReviewReconciliation.ForScorecardCard(row, ReviewProject, SelectedProject?.Markup.Sections.Value ?? [], SelectedProject?.MarkupDocumentPath);
            if (SelectedProject is null || requestedTarget is null)
            {
                StatusMessage = "This card cannot be reopened because its source contract is incomplete.";
                return;
            }

            // The package is validated first. An invalid context shows its title and detail
            // instead of opening the target.
            var openReviewContext = BetaReviewReconciliation.ResolveOpenReviewContext(ReviewProject, requestedTarget, BetaViewerPackageValidation.Validate(ReviewProject));
            if (!openReviewContext.Valid)
            {
                PrepareInvalidReviewContext(requestedTarget, openReviewContext.Title, openReviewContext.Detail);
                return;
            }

            BetaReviewReconciliation.ResolvedTarget reviewTarget;
            try
            {
                // Host cancellation passes through. Any other failure is logged and shown as a
                // stale, unavailable review.
                reviewTarget = await BetaReviewReconciliation.AddRowNoteAsync(LicenseHost, Du, SelectedProject.Project.FilePath, requestedTarget);
            }
            catch (Exception exception) when (!IsHostCancellation(exception))
            {
                LogError(exception);
                PrepareInvalidReviewContext(requestedTarget, ProductionText.CannotOpenStaleReview, ProductionText.ReviewTargetUnavailable);
                return;
            }

            // The new row keeps the original row's detail label, sections, metrics and latest
            // comment, and takes the rest from the reconciled target.
            BetaReviewScorecardRowVm target = new(
                reviewTarget.Title,
                reviewTarget.ReaderTitle,
                reviewTarget.State,
                reviewTarget.ActionLabel,
                row.DetailLabel,
                ActionStartsEdit: reviewTarget.State != BetaReviewTargetState.Active,
                sections: row.Sections,
                metrics: row.Metrics,
                latestComment: row.LatestComment,
				storyViewingId: reviewTarget.StoryViewingId,
                plotlessViewingId: reviewTarget.PlotlessViewingId,
                reviewId: reviewTarget.ReviewId,
                reviewResponseId: reviewTarget.ReviewResponseId,
                proposedSectionId: reviewTarget.ProposedSectionId,
                proposedInsertAfterSectionId: reviewTarget.ProposedInsertAfterSectionId,
                proposedText: reviewTarget.ProposedText);
            // For a non-Active target, the author view is shown and a draft reply note is
            // selected. The scorecard is then requested for the new row.
            if (reviewTarget.State != BetaReviewTargetState.Active)
            {
                ReadingMode = ProjectReadingMode.Author;
                CloseScorecardDashboard?.Invoke();
                // The draft gets a new id and sits after the proposed section. Its text defaults
                // to "Write your reply." and its section id is new when none is proposed. The
                // "plotless" tag is set only when a plotless viewing id exists, and its status is
                // Draft.
                var draftNote = new InMemoryMarkupSectionViewModel(
                    Guid.NewGuid().ToString(),
                    reviewTarget.ProposedInsertAfterSectionId,
                    string.IsNullOrWhiteSpace(reviewTarget.ProposedText) ? "Write your reply." : reviewTarget.ProposedText!,
                    ChildSectionType.Addition,
                    string.IsNullOrWhiteSpace(reviewTarget.ProposedSectionId) ? Guid.NewGuid().ToString() : reviewTarget.ProposedSectionId,
                    reviewTarget.ReviewResponseId,
                    reviewTarget.ReviewId,
                    reviewTarget.PlotlessViewingId is null ? null : "plotless",
                    reviewTarget.PlotlessViewingId,
                    null,
                    MarkupSectionStatus.Draft,
                    null,
                    null);
                SelectedReviewTarget = new ReviewOpeningTarget(draftNote, TreatAsNewResponse: true);
                ShowTimelineSection();
                SelectedProject.Markup.SelectNote(draftNote);
                ReviewScorecardRequested?.Invoke(target);
            }
            else
            {
                await Elvoro.AvaloniaUI.FeedbackInsights.Application.FeedbackInsightsSelectionWorkflow.OpenReader(this, target);
            }
        }

        public void AddReviewAnnotation()
        {
            if (!CanAddReviewAnnotation)
            {
                return;
            }

            var reply = new BetaReviewAnnotationVm();
            // Context is resolved before the row joins the list, so the added row is already bound
            // to its anchor.
            ResolveReviewAnnotationContext(reply);
            ReviewAnnotations.Add(reply);
            // The iteration is recalculated after the add, then the overall note and its preview
            // are raised, since either can change.
            RecalculateReviewIteration();
            RaisePropertyChanged(nameof(ReviewOverallNote));
            RaisePropertyChanged(nameof(ReviewOverallContextPreview));
            RaiseReviewObjectCommandStates();
        }

        [RelayCommand]
        public void RemoveReviewAnnotation(BetaReviewAnnotationVm? annotation)
        {
            if (annotation is null)
            {
                return;
            }

            // An opened reviewback always folds its first answer into the overall note, so
            // removing a row answering that note alone does not make it deletable: the note can
            // still exist as body text with no row left to show it or to empty. Let the overall
            // note's removal prompt decide first.
            var onlyOverallRow = SelectedReviewTarget?.IsReplyToOverall == true
                && string.Equals(annotation.AnswersAnchorId, ProductionText.NoteTitle, StringComparison.OrdinalIgnoreCase)
                && ReviewAnnotations.Count(current => string.Equals(current.AnswersAnchorId, ProductionText.NoteTitle, StringComparison.OrdinalIgnoreCase)) == 1;
            // When this is the only row answering the overall note and that note has non-blank
            // text, RemoveReviewOverall must return true for the removal to go on.
            if (onlyOverallRow && ReviewOverallNote.Trim().Length > 0 && !RemoveReviewOverall(finish: false, reason: "Removing this row removes its answer to the overall note."))
            {
                return;
            }

            // Read before removal, since the row leaves the list next.
            var wasOverallResponse = string.Equals(annotation.AnswersAnchorId, ProductionText.NoteTitle, StringComparison.OrdinalIgnoreCase);
            // State updates only when the row was actually in the list; a row already gone changes
            // nothing.
            if (ReviewAnnotations.Remove(annotation))
            {
                if (wasOverallResponse)
                {
                    // Removing an answer to the overall note resets the flag recording that a
                    // reply to the overall note started an edit.
                    ReplyToOverallStartedEdit = false;
                }
                RecalculateReviewIteration();
                RaisePropertyChanged(nameof(ReviewOverallNote));
                RaisePropertyChanged(nameof(ReviewOverallContextPreview));
                RaiseReviewObjectCommandStates();
            }
        }

        /// <summary>
        /// Bundles the author overlay with its optional points, widest gap and legend.
        /// </summary>
        private sealed record AuthorOverlayBuild(
            BetaMetricAuthorOverlayVm Overlay,
            IReadOnlyList<LineDatumSpec>? AuthorPoints,
            BetaMetricWidestGapVm? WidestGap,
            IReadOnlyList<BetaMetricCurveLegendVm> ChartLegend)
        {
            /// <summary>
            /// A shared empty instance: the absent overlay, no points, no widest gap and an empty
            /// legend.
            /// </summary>
            public static AuthorOverlayBuild Absent { get; } = new(BetaMetricAuthorOverlayVm.Absent, null, null, []);
        }
    }
}
