/*
 * Opens recent and startup projects, reloads the active store, publishes a viewer artifact and
 * imports manuscripts into the project. At startup, TryReopenLastProjectAsync makes a single
 * restore decision. It honours a startup path override first. Otherwise it builds a de-duplicated
 * candidate list from the recents and LastProjectPath and checks only the first candidate with the
 * three-state ProbeProjectStore, which decides between prune, open and the landing screen.
 * Recent-list edits go through _settings.Current and are then mirrored into RecentFiles. Every
 * import command picks a source and hands a reader delegate to ParseAndImportManuscriptAsync,
 * which parses off the UI thread and then calls ImportParsedManuscriptAsync to apply the scenes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Elvoro.AppDomain.Import;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Settings;
using Elvoro.AvaloniaUI.Dialogs;
using Elvoro.AvaloniaUI.Composition;
using Elvoro.AvaloniaUI.Library.ViewModels;
using Elvoro.AvaloniaUI.Mvvm;
using Elvoro.AvaloniaUI.Shell.Files;
using Elvoro.Commands.AppDomain.Import;
using Elvoro.Commands.AppDomain.Library.Background;
using Elvoro.Core.Ids;
using Elvoro.Persistence.Sqlite;
using Elvoro.Persistence.ViewerArtifact;
using Elvoro.VisualCore.Guidance;
using Elvoro.Viewer.Contracts;
using Elvoro.Viewer.Contracts.Review;

namespace Elvoro.AvaloniaUI.Shell
{
    public partial class MainWindowViewModel
    {
        /// <summary>
        /// Live edits are committed before the capture, so the package reflects what is on screen.
        /// The title comes from the project root folder name, else the destination file name
        /// without extension, else AppName. For example, root "C:\Books\Saga\" is trimmed to
        /// "C:\Books\Saga" and gives "Saga"; without the trim, Path.GetFileName would return an
        /// empty string for the trailing separator.
        /// </summary>
        private async Task PublishViewerArtifactAsync(
            string destinationPath,
            IReadOnlyCollection<ViewerSectionKind> includedSections,
            IReadOnlyCollection<Guid> selectedBookIds,
            bool includeReviewInstructions,
            CancellationToken cancellationToken)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath, nameof(destinationPath));
            cancellationToken.ThrowIfCancellationRequested();
            _scope.CommitLiveEdits();
            // A second check lets a cancel requested while edits were being committed stop the
            // work before anything is captured.
            cancellationToken.ThrowIfCancellationRequested();

            var root = _pathService.CurrentProjectRoot;
            var title = string.IsNullOrWhiteSpace(root)
                ? Path.GetFileNameWithoutExtension(destinationPath)
                : Path.GetFileName(Path.TrimEndingDirectorySeparator(root));
            if (string.IsNullOrWhiteSpace(title))
            {
                title = AppName;
            }

            // When review instructions are excluded, the builder still receives a dictionary, only
            // an empty one, so it never sees null.
            var reviewSpecs = includeReviewInstructions
                ? ViewerReviewSpecFactory.CaptureActiveBook(_project, _settings.Current, selectedBookIds)
                : new Dictionary<Guid, ViewerReviewSpec>();
            var package = ViewerArtifactBuilder.Capture(
                _project,
                title,
                includedSections,
                selectedBookIds,
                reviewSpecs);
            // Only the publish runs on the thread pool; the capture above happens on the calling
            // thread. Task.Run unwraps the inner task, so this await waits for the publish to
            // finish and rethrows its exceptions. The token given to Task.Run only stops a publish
            // that has not started yet.
            await Task.Run(
                () => new ViewerArtifactPublisher().PublishAsync(package, destinationPath, cancellationToken),
                cancellationToken);
        }

        /// <summary>
        /// Tries an in-place reload of the active SQLite project first. If that reports false, it
        /// falls back to the verified-backup recovery path. Each stage is logged with the session
        /// generation and unsafe/quarantine flags, so the outcome can be traced.
        /// </summary>
        [RelayCommand]
        private async Task ReloadKnownGood()
        {
            var window = WindowResolver?.Invoke();
            var context = _scope.StoreContext;
            // The property pattern rejects both a null context and one that is not materialized.
            // The log records which of the three conditions was missing.
            if (window is null || context is not { IsMaterialized: true })
            {
                _log.LogWarning(
                    "Reload last good copy ignored (hasWindow={HasWindow}, hasStoreContext={HasStoreContext}, isMaterialized={IsMaterialized})",
                    window is not null,
                    context is not null,
                    context?.IsMaterialized ?? false);
                return;
            }

            _log.LogInformation(
                "Reload last good copy requested (projectId={ProjectId}, expectedGeneration={ExpectedGeneration}, sessionUnsafe={SessionUnsafe}, scopeQuarantined={ScopeQuarantined})",
                _scope.Project.Id,
                context.Session?.ExpectedSaveGeneration,
                context.Session?.IsUnsafe ?? false,
                _scope.IsQuarantined);
            // A true result means the reload was applied; the fallback below runs only after a
            // false result.
            if (await ReloadActiveSqliteProjectAsync(window))
            {
                _log.LogInformation(
                    "Reload last good copy applied (projectId={ProjectId}, resultingGeneration={ResultingGeneration}, sessionUnsafe={SessionUnsafe}, scopeQuarantined={ScopeQuarantined})",
                    _scope.Project.Id,
                    _scope.StoreContext?.Session?.ExpectedSaveGeneration,
                    _scope.StoreContext?.Session?.IsUnsafe ?? false,
                    _scope.IsQuarantined);
                return;
            }

            _log.LogWarning(
                "Reload last good copy did not apply; starting verified-backup fallback (projectId={ProjectId})",
                _scope.Project.Id);
            // The fallback receives a synthetic validation exception that describes the failed
            // reload. It uses CancellationToken.None, so once started it cannot be cancelled from
            // here. allowReloadFallback lets the recovery path offer a reload again.
            var recovered = await TryRecoverFailedStrictOpenAsync(
                context.RootPath,
                window,
                new SqliteStoreValidationException("The active committed project generation could not be reloaded."),
                CancellationToken.None,
                allowReloadFallback: true);
            _log.LogInformation(
                "Reload last good copy fallback completed (projectId={ProjectId}, applied={Applied}, resultingGeneration={ResultingGeneration}, sessionUnsafe={SessionUnsafe}, scopeQuarantined={ScopeQuarantined})",
                _scope.Project.Id,
                recovered,
                _scope.StoreContext?.Session?.ExpectedSaveGeneration,
                _scope.StoreContext?.Session?.IsUnsafe ?? false,
                _scope.IsQuarantined);
        }

        /// <summary>
        /// Opens a recently used project in a new window and leaves the current
        /// window and active editable project untouched.
        /// </summary>
        [RelayCommand]
        private async Task OpenRecentProject(string folderPath)
        {
            var ownerWindow = WindowResolver?.Invoke();
            if (ownerWindow is null)
            {
                return;
            }

            // Reopening the project already open in this window only shows a notice, never a
            // second window. The override hook replaces the stock dialog.
            if (IsCurrentProjectRoot(folderPath))
            {
                if (SameProjectAlreadyOpenNoticeOverride is { } sameProjectNotice)
                {
                    await sameProjectNotice(ownerWindow);
                }
                else
                {
                    await MessageDialog.NoticeAsync(
                        ownerWindow,
                        "Project Already Open",
                        "This project is already open in this window.",
                        MessageTone.Warning);
                }
                return;
            }

            // Probe before spawning or posting: an existing empty directory is
            // still a normal missing/failed recent to the later SQLite opener.
            // Only a positively existing store uses the no-prune busy branch;
            // unknown/inaccessible/file-shaped probes still route through the
            // ordinary failure presentation (which also exercises its retry).
            if (ProbeProjectStore(folderPath) is false)
            {
                // Removal is offered only when the probe says the store is definitely absent. An
                // unknown result (null) goes on to the launch like a present store.
                await OfferRecentRemovalAsync(
                    ownerWindow,
                    folderPath,
                    "Could Not Open Project",
                    "Elvoro could not find this project. It may have been moved or deleted.");
                return;
            }

            // The launcher reports false when no new window could be started. The current project
            // is left as it was and only a notice is shown.
            var createWindow = NewWindowLauncherOverride ?? AppRelauncher.TryLaunchNewWindow;
            if (!createWindow(folderPath))
            {
                _log.LogWarning("Could not launch a new Elvoro window for a recent project");
                await MessageDialog.NoticeAsync(
                    ownerWindow,
                    "Could Not Open Project",
                    "Elvoro could not open a new window for this project. The current project remains open.",
                    MessageTone.Danger);
            }
        }

        /// <summary>
        /// Compares full paths ordinally and ignoring case, on every platform. A blank current
        /// root, or a path that GetFullPath rejects, counts as not current rather than throwing.
        /// For example, "C:\Books\Saga" and "c:\books\saga" match.
        /// </summary>
        private bool IsCurrentProjectRoot(string candidateRoot)
        {
            var currentRoot = _pathService.CurrentProjectRoot;
            if (string.IsNullOrWhiteSpace(currentRoot))
            {
                return false;
            }

            try
            {
                return string.Equals(
                    Path.GetFullPath(candidateRoot),
                    Path.GetFullPath(currentRoot),
                    StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception failure) when (failure is ArgumentException or NotSupportedException or PathTooLongException)
            {
                return false;
            }
        }

        /// <summary>
        /// Runs at most once per view model: the flag is set before any await and before the window
        /// check. A call made while no window resolves still uses up the single attempt. Any
        /// exception falls back to the landing without the tutorial.
        /// </summary>
        public async Task TryReopenLastProjectAsync()
        {
            if (_hasResolvedStartupProject)
            {
                return;
            }
            _hasResolvedStartupProject = true;

            var window = WindowResolver?.Invoke();
            if (window is null)
            {
                return;
            }

            try
            {
                // A no-project Save As inline request takes precedence for its
                // owning child window, same as an explicit startup-path request:
                // deterministic automation of the filename/industry dialog, no
                // Samples/recent restore, and no later banner-dismissing shell.
                if (StartupProjectPathOverride is { } startupPath)
                {
                    // A startup path is read in a fixed order: first as a new-project selection,
                    // then as a rootless-project request, and only then as an ordinary project
                    // folder.
                    if (AppRelauncher.TryReadNewProjectSelection(startupPath, out var selection))
                    {
                        ShowStartupLanding(showTutorial: false);
                        await ApplyNewProjectSelection(selection, window);
                        return;
                    }
                    if (AppRelauncher.TryReadRootlessProjectPath(
                            startupPath,
                            out var rootlessRequest,
                            out var presentSaveAs))
                    {
                        await OpenStartupRequestedRootlessProjectAsync(
                            rootlessRequest,
                            window,
                            presentSaveAs);
                        return;
                    }
                    await OpenStartupRequestedProjectAsync(startupPath, window);
                    return;
                }

                // Unfiled references are pruned only when RefreshRootlessProjects returns a list.
                var rootlessProjects = RefreshRootlessProjects();
                var recentCandidates = BuildStartupRecentCandidates();
                // One launch intentionally gets one restore decision. The first
                // configured/distinct recent (including a qualifying LastProject)
                // wins; a later unloadable candidate may still be pruned, but it
                // must not fall through to a different recent/scratch project.
                bool hadConfiguredRecents = recentCandidates.Count > 0;

                if (rootlessProjects is not null)
                {
                    PruneStaleUnfiledReferences(rootlessProjects);

                    // The shared prune may have removed the only unfiled
                    // candidate. Build the recent-path list only after that
                    // exact rule has been applied.
                    recentCandidates = BuildStartupRecentCandidates();
                }

                // Only a distinct, still-existing candidate (first recent, else a
                // distinct LastProject) selects restore-vs-landing; its missing/
                // non-directory form is pruned so it cannot permanently
                // masquerade as the most recent recent. A malformed/non-Elvoro
                // folder remains offered for the existing failure presentation.
                if (recentCandidates.Count > 0)
                {
                    // Only the first candidate is probed. A false result prunes it, a true result
                    // tries to open it, and a null result does neither. If the open fails or the
                    // probe is null or false, control falls through to the landing.
                    var candidate = recentCandidates[0];
                    var probe = ProbeProjectStore(candidate);
                    if (probe is false)
                    {
                        PruneMissingRecent(candidate);
                    }
                    else if (probe is true
                        && await OpenStartupSqliteProjectAsync(candidate, window))
                    {
                        HideStartupPresentation();
                        return;
                    }
                }

                // The tutorial is shown only when no configured/distinct recent
                // exists; returning users get the landing alone.
                ShowStartupLanding(showTutorial: !hadConfiguredRecents);
            }
            catch (Exception failure)
            {
                // Only the exception type name is logged, not its message.
                _log.LogWarning(
                    "Startup project selection failed ({FailureCategory})",
                    failure.GetType().Name);
                ShowStartupLanding(showTutorial: false);
            }
        }

        /// <summary>
        /// A null probe result is not treated as missing: it still goes to the SQLite opener, which
        /// presents its own failure. Only a successful open hides the startup landing.
        /// </summary>
        private async Task OpenStartupRequestedProjectAsync(string requestedPath, Avalonia.Controls.Window window)
        {
            // A supplied nonexistent/store-less/unreadable request is visibly
            // unavailable and is NOT silently replaced by a scratch copy or
            // a recent: it takes the normal missing/invalid recovery path.
            if (ProbeProjectStore(requestedPath) is false)
            {
                await OfferRecentRemovalAsync(
                    window,
                    requestedPath,
                    "Could Not Open Project",
                    "Elvoro could not find this project. It may have been moved or deleted.");
                ShowStartupLanding(showTutorial: false);
                return;
            }

            if (await OpenSqliteProjectAsync(
                requestedPath,
                isRootless: false,
                window))
            {
                HideStartupPresentation();
                return;
            }

            // The unavailability presentation fired; drop a possibly
            // partially shown startup banner rather than masking the
            // requested project's failure behind an (ambiguous) scope banner.
            ShowStartupLanding(showTutorial: false);
        }

        /// <summary>
        /// Unlike the ordinary request, a missing rootless store gets a plain notice with no offer
        /// to remove a recent entry.
        /// </summary>
        private async Task OpenStartupRequestedRootlessProjectAsync(
            string requestedPath,
            Avalonia.Controls.Window window,
            bool presentSaveAsImmediately = false)
        {
            if (ProbeProjectStore(requestedPath) is false)
            {
                await MessageDialog.NoticeAsync(
                    window,
                    "Could Not Open Project",
                    "Elvoro could not find this project. It may have been moved or deleted.",
                    MessageTone.Danger);
                ShowStartupLanding(showTutorial: false);
                return;
            }

            // Explicit New Project launch: same window-local rootless opener as
            // an existing rootless project (never startup auto-open, never
            // retargeting, never the compatibility chart).
            if (!await OpenSqliteProjectAsync(
                    requestedPath,
                    isRootless: true,
                    window))
            {
                ShowStartupLanding(showTutorial: false);
                return;
            }
            // The inline Save As request waits for a complete activation and
            // then runs the existing in-window path selector. A cancelled or
            // thrown selector leaves this valid complete rootless project
            // usable; no intermediate chart/explorer/transient path is shown.
            if (presentSaveAsImmediately && !await SaveAsSqliteAsync(window))
            {
                ShowStartupLanding(showTutorial: false);
                return;
            }

            // Reached only after a successful open and, when requested, a completed Save As.
            HideStartupPresentation();
        }

        /// <summary>
        /// Candidates are the RecentFiles entries first, in stored order, followed by
        /// LastProjectPath. Samples scratch paths, blank entries and case-insensitive duplicates
        /// are skipped. Example: recents ["C:\A", "c:\a", "C:\B"] with last "C:\B" give ["C:\A",
        /// "C:\B"].
        /// </summary>
        private IReadOnlyList<string> BuildStartupRecentCandidates()
        {
            var candidates = new List<string>();
            foreach (var recent in _settings.Current.RecentFiles)
            {
                if (!IsSamplesScratchPath(recent))
                {
                    AddDistinctCandidate(candidates, recent);
                }
            }

            if (!IsSamplesScratchPath(_settings.Current.LastProjectPath))
            {
                AddDistinctCandidate(candidates, _settings.Current.LastProjectPath);
            }

            return candidates;
        }

        /// <summary>
        /// The scan is linear and the first spelling seen wins. Later variants that differ only in
        /// case are dropped.
        /// </summary>
        private static void AddDistinctCandidate(ICollection<string> candidates, string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            foreach (var existing in candidates)
            {
                if (string.Equals(existing, path, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }

            candidates.Add(path);
        }

        /// <summary>
        /// Three-state probe. true means the path is a directory whose project.elvoro entry
        /// exists and is not a directory. false means the folder or the entry is missing, or the
        /// path is a file. null means access, I/O or path-format errors, where existence is
        /// unknown.
        /// </summary>
        private static bool? ProbeProjectStore(string rootPath)
        {
            try
            {
                var full = Path.GetFullPath(rootPath);
                // GetAttributes throws FileNotFoundException or DirectoryNotFoundException for a
                // missing path; those are mapped to false below. A plain file at the root also
                // gives false.
                if (!File.GetAttributes(full).HasFlag(FileAttributes.Directory))
                {
                    return false;
                }

                // Existence of project.elvoro is proved by GetAttributes not throwing. The only
                // remaining test is that the entry is not a folder.
                return !File.GetAttributes(Path.Combine(full, "project.elvoro")).HasFlag(FileAttributes.Directory);
            }
            catch (FileNotFoundException)
            {
                return false;
            }
            catch (DirectoryNotFoundException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
            catch (IOException)
            {
                return null;
            }
            catch (ArgumentException)
            {
                return null;
            }
            catch (NotSupportedException)
            {
                return null;
            }
        }

        /// <summary>
        /// Removes every case-insensitive match, not only the first, and clears LastProjectPath
        /// when it matches. The changed settings are passed to Apply, and only then is the visible
        /// list rebuilt, so the list reflects the pruned state.
        /// </summary>
        private void PruneMissingRecent(string missingPath)
        {
            _settings.Current.RecentFiles.RemoveAll(
                path => string.Equals(path, missingPath, StringComparison.OrdinalIgnoreCase));
            if (string.Equals(_settings.Current.LastProjectPath, missingPath, StringComparison.OrdinalIgnoreCase))
            {
                _settings.Current.LastProjectPath = null;
            }
            _settings.Apply(_settings.Current);
            RebuildRecentProjectItems();
        }

        public bool HasRecentFiles => RecentFiles.Count > 0;

        /// <summary>
        /// Items are matched to settings paths by the path string itself, and items for new paths
        /// come from CreateRecentProjectItem. HasRecentFiles is computed, so its change is raised
        /// by hand after the reconcile.
        /// </summary>
        private void RebuildRecentProjectItems()
        {
            CollectionSync.ReconcileById(
                RecentFiles,
                _settings.Current.RecentFiles,
                path => path,
                item => item.FullPath,
                CreateRecentProjectItem);
            OnPropertyChanged(nameof(HasRecentFiles));
        }

        /// <summary>
        /// Each closure captures its own path. Opening goes through OpenRecentProject, which uses a
        /// new window; removal goes through PruneMissingRecent.
        /// </summary>
        private RecentProjectItemViewModel CreateRecentProjectItem(string fullPath)
        {
            return new RecentProjectItemViewModel(
                fullPath,
                () => OpenRecentProject(fullPath),
                () => PruneMissingRecent(fullPath));
        }

        internal void ProbeRecentProjects()
        {
            // Each item is probed synchronously against the file system on the calling thread.
            foreach (var item in RecentFiles)
            {
                // Unknown stays optimistic; only a positive absence presents
                // Missing. A positively existing but unreadable/inaccessible
                // new-store launch must still reach its ordinary failure
                // presentation and retry, so it stays visible/optimistic.
                item.IsMissing = ProbeProjectStore(item.FullPath) is false;
            }
        }

        /// <summary>
        /// Hides both the landing and the tutorial. Used after any successful open or import.
        /// </summary>
        private void HideStartupPresentation()
        {
            IsStartupLandingVisible = false;
            IsStartupTutorialVisible = false;
        }

        /// <summary>
        /// The landing is always shown here; the tutorial only when the caller asks for it.
        /// </summary>
        internal void ShowStartupLanding(bool showTutorial)
        {
            IsStartupLandingVisible = true;
            IsStartupTutorialVisible = showTutorial;
        }

        /// <summary>
        /// Import a manuscript document into the current project's ordinary Scenes.
        /// </summary>
        [RelayCommand]
        private Task ImportManuscriptDocumentToWorkspaceScenes(CancellationToken cancellationToken) =>
            ImportManuscriptDocument(
                ManuscriptImportDestination.WorkspaceScenes,
                "Import DOCX / Markdown to Workspace / Scenes",
                cancellationToken);

        /// <summary>
        /// Import a manuscript document into the existing ordinary-note catalog.
        /// </summary>
        [RelayCommand]
        private Task ImportManuscriptDocumentToNotes(CancellationToken cancellationToken) =>
            ImportManuscriptDocument(
                ManuscriptImportDestination.Notes,
                "Import DOCX / Markdown to Notes",
                cancellationToken);

        /// <summary>
        /// Returns false without a message when no window resolves or the picker returns null. The
        /// lowercased extension picks the reader: "Draft.MD" gives ".md" and so the Markdown
        /// reader.
        /// </summary>
        private async Task<bool> ImportManuscriptDocument(
            ManuscriptImportDestination destination,
            string pickerTitle,
            CancellationToken cancellationToken,
            ManuscriptImportFormat? importFormat = null)
        {
            var window = WindowResolver?.Invoke();
            if (window is null)
            {
                return false;
            }

            var sourcePath = ManuscriptDocumentChooserOverride is { } chooser
                ? await chooser(window, pickerTitle)
                : await _pathService.ChooseManuscriptDocumentAsync(window, pickerTitle, importFormat);
            if (sourcePath is null)
            {
                return false;
            }

            var format = Path.GetExtension(sourcePath).ToLowerInvariant();
            return await ParseAndImportManuscriptAsync(
                window,
                format,
                () => ReadManuscriptDocument(sourcePath, format),
                destination,
                cancellationToken);
        }

        /// <summary>
        /// Import a whole Scrivener project folder into the ordinary Scenes.
        /// </summary>
        [RelayCommand]
        private Task ImportScrivenerProjectToWorkspaceScenes(CancellationToken cancellationToken) =>
            ImportScrivenerProject(
                ManuscriptImportDestination.WorkspaceScenes,
                "Import Scrivener to Workspace / Scenes",
                cancellationToken);

        /// <summary>
        /// Import a whole Scrivener project folder into the ordinary-note catalog.
        /// </summary>
        [RelayCommand]
        private Task ImportScrivenerProjectToNotes(CancellationToken cancellationToken) =>
            ImportScrivenerProject(
                ManuscriptImportDestination.Notes,
                "Import Scrivener to Notes",
                cancellationToken);

        /// <summary>
        /// The import can stop quietly at three points: no window, no folder chosen, or no scope
        /// chosen. The reader result is wrapped as Complete and reported under the fixed ".scriv"
        /// format.
        /// </summary>
        private async Task<bool> ImportScrivenerProject(
            ManuscriptImportDestination destination,
            string pickerTitle,
            CancellationToken cancellationToken)
        {
            var window = WindowResolver?.Invoke();
            if (window is null)
            {
                return false;
            }

            var sourcePath = ScrivenerProjectChooserOverride is { } chooser
                ? await chooser(window, pickerTitle)
                : await _pathService.ChooseScrivenerProjectAsync(window, pickerTitle);
            if (sourcePath is null)
            {
                return false;
            }

            // A Scrivener project folder carries more than its manuscript
            // (research notes, character sketches, clippings): the writer
            // always chooses between just the Manuscript (Draft) folder and
            // the entire binder.
            var scope = await ChooseScrivenerImportScopeAsync(window);
            if (scope is null)
            {
                return false;
            }

            return await ParseAndImportManuscriptAsync(
                window,
                ".scriv",
                () => ManuscriptImportReadResult.Complete(
                    ScrivenerManuscriptReader.Read(sourcePath, scope.Value)),
                destination,
                cancellationToken);
        }

        /// <summary>
        /// The Primary button maps to Manuscript and Secondary to All. Cancel, or any other result,
        /// gives null, and the caller then abandons the import.
        /// </summary>
        private async Task<ScrivenerImportScope?> ChooseScrivenerImportScopeAsync(
            Avalonia.Controls.Window window)
        {
            if (ScrivenerImportScopeChooserOverride is { } chooser)
            {
                return await chooser(window);
            }

            var choice = await MessageDialog.ConfirmAsync(
                window,
                "Import From Scrivener",
                "Scrivener projects often carry research notes, character sketches, and clippings alongside the manuscript. Import just the Manuscript (Draft) folder, or the entire binder?",
                primaryText: "Manuscript",
                secondaryText: "All",
                MessageTone.Info,
                cancelText: "Cancel");
            return choice switch
            {
                MessageResult.Primary => ScrivenerImportScope.Manuscript,
                MessageResult.Secondary => ScrivenerImportScope.All,
                _ => null,
            };
        }

        /// <summary>
        /// Cancellation and ManuscriptImportException end the import with false; any other
        /// exception from the reader propagates to the caller. The import step sits outside the try
        /// block, so its exceptions are not caught here.
        /// </summary>
        private async Task<bool> ParseAndImportManuscriptAsync(
            Avalonia.Controls.Window window,
            string format,
            Func<ManuscriptImportReadResult> readSource,
            ManuscriptImportDestination destination,
            CancellationToken cancellationToken)
        {
            ManuscriptImportReadResult read;
            try
            {
                // Parsing (archive extraction, unpacked `.scriv` folder I/O,
                // and XML/Markdown reading) may be long on large sources;
                // keep it off the Avalonia UI thread like every other file
                // dialog in the application, and under the caller's
                // cancellation signal so closing the main window ends a
                // long parse promptly.
                read = await Task.Run(readSource, cancellationToken);
                // The token passed to Task.Run only prevents a start. A reader that ignores
                // cancellation runs to the end, and this check throws its result away.
                cancellationToken.ThrowIfCancellationRequested();

                // An empty result is reported to the writer and the project is not touched. An
                // unrecognised extension ends up here too, through the empty result from
                // ReadManuscriptDocument.
                if (read.Scenes.Count == 0)
                {
                    await MessageDialog.NoticeAsync(
                        window,
                        "Nothing to Import",
                        "Elvoro could not find any importable entries in that source. The current project is unchanged.",
                        MessageTone.Warning);
                    return false;
                }
            }
            catch (OperationCanceledException)
            {
                // Expected when the writer closes the window (or otherwise
                // cancels) during a long parse; not a failure.
                return false;
            }
            catch (ManuscriptImportException failure)
            {
                _log.LogWarning(
                    "Manuscript import parsing failed ({FailureCategory}, {Format})",
                    failure.GetType().Name,
                    format);
                await MessageDialog.NoticeAsync(
                    window,
                    "Could Not Import Manuscript",
                    UnreadableSourceMessage(failure),
                    MessageTone.Danger);
                return false;
            }

            var imported = await ImportParsedManuscriptAsync(
                window,
                read.Scenes,
                destination,
                cancellationToken);
            if (imported)
            {
                // Routine, understood limitations are reported softly after a
                // successful writer action (never a blocking dialog).
                _statusNotifications.Warn(ImportLimitations(format, read.SkippedTableCount));
            }

            return imported;
        }

        /// <summary>
        /// Falls back to a generic message when the exception carries no path. With a title, the
        /// title is trimmed and quoted before the path: title " Book One " and path "/x/b.docx"
        /// give “Book One” (/x/b.docx).
        /// </summary>
        private static string UnreadableSourceMessage(ManuscriptImportException failure)
        {
            var path = failure.SourcePath;
            if (path is null)
            {
                return "Elvoro could not read that manuscript. The current project is unchanged.";
            }

            var located = string.IsNullOrWhiteSpace(failure.DocumentTitle)
                ? path
                : $"“{failure.DocumentTitle.Trim()}” ({path})";
            var noun = ManuscriptImportRules.SourceNoun(failure.Format);
            return $"Elvoro could not read the {noun} {located}, so nothing was imported. The current project is unchanged.";
        }

        /// <summary>
        /// An extension that ManuscriptImportRules does not recognise gets a generic sentence. The
        /// skipped-tables notice is appended only when it is not empty.
        /// </summary>
        private static string ImportLimitations(string format, int skippedTableCount)
        {
            var notIncluded = ManuscriptImportRules.FromFileExtension(format) is { } importFormat
                ? ManuscriptImportRules.NotIncludedNotice(importFormat)
                : "Some source features may not be included.";
            var tables = ManuscriptImportRules.SkippedTablesNotice(skippedTableCount);
            return tables.Length == 0 ? notIncluded : notIncluded + " " + tables;
        }

        /// <summary>
        /// Only ".docx", ".md" and ".markdown" have readers. Any other extension yields an empty
        /// complete result instead of throwing.
        /// </summary>
        private static ManuscriptImportReadResult ReadManuscriptDocument(string sourcePath, string format)
        {
            return format switch
            {
                ".docx" => DocxManuscriptReader.ReadFile(sourcePath),
                ".md" or ".markdown" => MarkdownManuscriptReader.ReadFile(sourcePath),
                _ => ManuscriptImportReadResult.Complete(Array.Empty<ManuscriptImportScene>())
            };
        }

        /// <summary>
        /// Throws on a null owner or scene list. An empty list returns false with no notification.
        /// Scenes go through SwitchToImportedManuscriptAsync; notes run an ImportManuscriptCommand
        /// in the library. On success, the landing is hidden and the count is announced, for
        /// example 12 scenes to Notes gives "Imported 12 notes".
        /// </summary>
        internal async Task<bool> ImportParsedManuscriptAsync(
            Avalonia.Controls.Window owner,
            IReadOnlyList<ManuscriptImportScene> scenes,
            ManuscriptImportDestination destination,
            CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(owner);
            ArgumentNullException.ThrowIfNull(scenes);

            if (scenes.Count == 0)
            {
                return false;
            }

            if (destination == ManuscriptImportDestination.WorkspaceScenes)
            {
                if (!await SwitchToImportedManuscriptAsync(owner, scenes, destination, cancellationToken))
                {
                    return false;
                }
            }
            else
            {
                // Cancellation is checked only before the commit. Once live edits are committed,
                // the command runs to the end.
                cancellationToken.ThrowIfCancellationRequested();
                _scope.CommitLiveEdits();
                Library.EnsureInitialized();
                // The library manager and recycle bin are passed as accessors, not values. The
                // predicate reports whether any of the given note ids still has a reference
                // counted across all workspaces, the library, the recycle bin and the undo
                // history.
                if (!Library.Execute(new ImportManuscriptCommand(
                        () => _project.LibraryManager,
                        () => _project.LibraryRecycleBin,
                        noteIds => BackgroundNoteReferenceScrub.CountReferences(
                            _project.Workspaces.Select(entry => entry.Workspace),
                            _project.LibraryManager,
                            noteIds,
                            _project.LibraryRecycleBin,
                            _project.UndoHistory) > 0,
                        scenes,
                        destination)).Success)
                {
                    return false;
                }
            }

            HideStartupPresentation();
            var itemKind = destination == ManuscriptImportDestination.Notes ? "notes" : "scenes";
            _statusNotifications.Notify($"Imported {scenes.Count} {itemKind}");
            return true;
        }
    }
}
