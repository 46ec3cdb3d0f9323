using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Elvoro.AppDomain.Import;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Settings;
using Elvoro.AvaloniaUI.Composition;
using Elvoro.AvaloniaUI.Dialogs;
using Elvoro.AvaloniaUI.Effects;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Tag;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Background;
using Elvoro.AvaloniaUI.Mvvm;
using Elvoro.AvaloniaUI.Shell.Files;
using Elvoro.AvaloniaUI.Shell.QuickOpen;
using Elvoro.Core.Ids;
using Elvoro.Persistence.Sqlite;

namespace Elvoro.AvaloniaUI.Shell;

public partial class MainWindowViewModel : ViewModelBase, IAmbientRendererSource
{
    /// <summary>
    /// The transaction body common to every import destination. Returns <c>true</c> only when the
    /// lifecycle transition was applied; a Save As request from the outgoing project runs Save As instead.
    /// </summary>
    private async Task<bool> SwitchToImportedManuscriptAsync(
        Window owner,
        IReadOnlyList<ManuscriptImportScene> scenes,
        ManuscriptImportDestination destination,
        CancellationToken cancellationToken)
    {
        // Stays KeepOpen unless the controller actually invokes the outgoing-project callback, so
        // a transition that never reaches that step can't be mistaken for a Save As request below.
        var outgoingResult = ProjectTransitionResult.KeepOpen;
        // Captured before the lifecycle call, while the current session is still installed; the
        // controller is handed the resume action so it can restore that session.
        Action installSessionResume = CaptureSessionResume();
        ProjectLifecycleTransitionStatus status = await _projectLifecycle.ImportManuscriptAsync(
            scenes,
            destination,
            async (_, _) =>
            {
                // The result is recorded outside the callback because the Save As branch has to
                // run after the controller returns, not inside its transaction.
                outgoingResult = await RunOutgoingProjectTransactionAsync(ProjectTransitionKind.Switch, owner);
                // Only ProceedAfterSave and ProceedAfterExplicitDiscard let the import continue;
                // KeepOpen and SaveAsRequested both return false here, which stops the transition.
                return outgoingResult is ProjectTransitionResult.ProceedAfterSave or ProjectTransitionResult.ProceedAfterExplicitDiscard;
            },
            // The controller passes the candidate it actually commits.
            candidate => new ShellScopeInstallation(this, _scope, candidate, _pathService.StageRootlessActivation(), null, true),
            installSessionResume,
            cancellationToken);
        // Checked before the status because a Save As request always makes this method return
        // false, whatever status the controller reported.
        if (outgoingResult == ProjectTransitionResult.SaveAsRequested)
        {
            await SaveAsSqliteAsync(owner);
            return false;
        }

        // Any status other than Applied, including a cancelled or refused outgoing transaction,
        // reports false.
        return status == ProjectLifecycleTransitionStatus.Applied;
    }

    // True when a blocking shell overlay (startup warmup, startup landing, backup, or project-unsafe) is
    // in effect. Quick Open is suppressed while any of these are shown.
    private bool IsShellOverlayActive => IsWarmingUp || IsStartupLandingVisible || IsBackingUp || IsProjectUnsafe;

    public bool TryOpenQuickOpen()
    {
        if (IsShellOverlayActive)
        {
            return false;
        }

        EnsureQuickOpenFilters();
        QuickOpenQuery = string.Empty;
        UpdateQuickOpenResults();
        IsQuickOpenOpen = true;
        return true;
    }

    public void CloseQuickOpen() => IsQuickOpenOpen = false;

    public void MoveQuickOpenSelection(int delta)
    {
        if (QuickOpenResults.Count == 0)
        {
            QuickOpenSelectedIndex = -1;
            return;
        }

        // Clamped at both ends rather than wrapped: moving up from the first row or down from the
        // last row keeps the same row selected.
        QuickOpenSelectedIndex = Math.Clamp(QuickOpenSelectedIndex + delta, 0, QuickOpenResults.Count - 1);
    }

    public void ActivateQuickOpenSelection()
    {
        // Guards the -1 "no selection" value as well as an index left beyond a list that shrank.
        if (QuickOpenSelectedIndex < 0 || QuickOpenSelectedIndex >= QuickOpenResults.Count)
        {
            return;
        }

        QuickOpenResultViewModel result = QuickOpenResults[QuickOpenSelectedIndex];
        // Closed before navigation, so the overlay is already gone when a section or editor
        // changes.
        IsQuickOpenOpen = false;
        if (result.Kind == QuickOpenResultKind.Command)
        {
            ActivateQuickOpenCommand(result.CommandKey);
            return;
        }

        // Command results return above without this call; only entity navigation needs the library
        // loaded.
        Library.EnsureInitialized();
        switch (result.Kind)
        {
            case QuickOpenResultKind.Scene:
                Library.NavigateToScene(result.Id);
                break;
            // Plan, SceneNote, Trait and Comment results with no OwnerId match no case and
            // navigate nowhere, but the section still switches to Library below.
            case QuickOpenResultKind.Plan when result.OwnerId is { } sceneId:
                Library.NavigateToScenePlan(sceneId);
                break;
            case QuickOpenResultKind.SceneNote when result.OwnerId is { } sceneId:
                Library.NavigateToScenePlan(sceneId);
                break;
            case QuickOpenResultKind.BackgroundNote:
                Library.NavigateToEntity(result.Id, typeof(BackgroundNoteNodeViewModel));
                break;
            case QuickOpenResultKind.Tag:
                Library.NavigateToTag(result.Id);
                break;
            case QuickOpenResultKind.Trait when result.OwnerId is { } tagId:
                Library.NavigateToTag(tagId);
                // The trait is selected only when navigating left a tag editor active; otherwise
                // the tag opens with no trait selected.
                if (Library.ActiveEditor is TagEditorViewModel tag)
                {
                    tag.RequestSelectTrait(result.Id);
                }
                break;
            case QuickOpenResultKind.Comment when result.OwnerId is { } ownerId:
                Library.NavigateToComment(
                    ownerId,
                    result.OwnerKind == QuickOpenOwnerKind.BackgroundNote,
                    DraftCommentId.FromGuid(result.Id));
                break;
            case QuickOpenResultKind.Asset:
                Library.NavigateToEntity(result.Id, typeof(AssetNodeViewModel));
                break;
        }
        // Reached for every non-command kind, including ones that matched no case.
        ActiveSection = "Library";
    }

    private void ActivateQuickOpenCommand(string key)
    {
        // A key not listed here does nothing and raises no error.
        if (key == "workspace") { NavigateToSection("Workspace"); return; }
        if (key == "corkboard") { NavigateToSection("Corkboard"); return; }
        if (key == "library") { NavigateToSection("Library"); return; }
        if (key == "map") { NavigateToSection("Map"); return; }
        if (key == "analytics") { NavigateToSection("Analytics"); return; }
        if (key == "goals") { NavigateToSection("Goals"); return; }
        if (key == "beta") { NavigateToSection("BetaReading"); return; }
    }

    private void EnsureQuickOpenFilters()
    {
        // Read on every open, so chips created earlier are re-synced with any settings changed
        // since.
        QuickOpenFilter stored = QuickOpenFilterSettings.Normalize(_settings.Current.QuickOpenFilters);
        // The chips are built only once; later opens only update their selected state, so the
        // change callback stays attached to the same objects.
        if (QuickOpenFilters.Count == 0)
        {
            (QuickOpenFilter Filter, string Label)[] choices = new[]
            {
                (QuickOpenFilter.Scenes, "Scenes"),
                (QuickOpenFilter.Plans, "Plans"),
                (QuickOpenFilter.BackgroundNotes, "Background Notes"),
                (QuickOpenFilter.Tags, "Characters / tags"),
                (QuickOpenFilter.Traits, "Traits"),
                (QuickOpenFilter.Comments, "Comments"),
                (QuickOpenFilter.SceneNotes, "Scene notes"),
                (QuickOpenFilter.Assets, "Assets"),
                (QuickOpenFilter.Commands, "Commands")
            };
            foreach ((QuickOpenFilter filter, string label) in choices)
            {
                QuickOpenFilters.Add(new QuickOpenFilterChoiceViewModel(
                    filter,
                    label,
                    stored.HasFlag(filter),
                    OnQuickOpenFilterChanged));
            }
            return;
        }

        foreach (QuickOpenFilterChoiceViewModel item in QuickOpenFilters)
        {
            item.SyncSelected(stored.HasFlag(item.Filter));
        }
    }

    private void OnQuickOpenFilterChanged()
    {
        QuickOpenFilter selected = SelectedQuickOpenFilters();
        if (selected == QuickOpenFilter.None)
        {
            // At least one filter always stays selected: clearing the last one turns Commands back
            // on, so the search never runs with an empty filter set.
            QuickOpenFilters.First(item => item.Filter == QuickOpenFilter.Commands).SyncSelected(true);
            selected = QuickOpenFilter.Commands;
        }

        // The fallback selection is persisted too, so the next EnsureQuickOpenFilters call
        // restores Commands rather than an empty set.
        _settings.Current.QuickOpenFilters = QuickOpenFilterSettings.ToStored(selected);
        _settings.Apply(_settings.Current);
        UpdateQuickOpenResults();
    }

    private QuickOpenFilter SelectedQuickOpenFilters()
        => QuickOpenFilters.Where(item => item.IsSelected)
            .Aggregate(QuickOpenFilter.None, (current, item) => current | item.Filter);

    private void UpdateQuickOpenResults()
    {
        var results = QuickOpenSearch.Build(
            _project,
            QuickOpenQuery,
            SelectedQuickOpenFilters());
        CollectionSync.SyncInPlace(QuickOpenResults, results);
        // Every rebuild resets the selection to the first row, or to -1 when there are no results,
        // so a stale index never outlives a changed list.
        QuickOpenSelectedIndex = QuickOpenResults.Count > 0 ? 0 : -1;
    }


    /// <summary>Whether the launch landing has any unfiled (auto-saved but not filed to a folder) projects.</summary>
    public bool HasUnfiledProjects => UnfiledProjects.Count > 0;

    /// <summary>Whether the launch landing has any recovered projects.</summary>
    public bool HasRecoveredProjects => RecoveredProjects.Count > 0;

    /// <summary>
    /// Enumerates rootless store directories and rebuilds the Unfiled and Recovered rows, leaving out
    /// the active project. Returns <c>null</c> when the inventory was unavailable.
    /// </summary>
    private IReadOnlyList<RootlessStoreListing>? RefreshRootlessProjects()
    {
        // The inventory is read once and returned, so callers such as PruneStaleUnfiledReferences
        // work from the same snapshot that built the rows.
        IReadOnlyList<RootlessStoreListing> listings;
        try
        {
            listings = _projectLifecycle.EnumerateRootlessStores();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only the exception type name is logged; the message could carry paths.
            _log.LogWarning("Rootless project inventory was unavailable ({FailureCategory})", ex.GetType().Name);
            // Null tells callers the inventory was unavailable, which is different from an empty
            // list meaning no rootless stores exist.
            return null;
        }

        // Only a rootless active store is excluded; when a folder project is active, every listing
        // is shown.
        string? activeRoot = _scope.StoreContext is { IsRootless: true } activeContext ? activeContext.RootPath : null;
        RootlessStoreListing[] unfiled = listings.Where(listing =>
            listing.Classification == RootlessStoreClassification.Unfiled
            && !IsActiveRoot(listing.Layout.RootPath, activeRoot)).ToArray();
        RootlessStoreListing[] recovered = listings.Where(listing =>
            listing.Classification == RootlessStoreClassification.Recovered
            && !IsActiveRoot(listing.Layout.RootPath, activeRoot)).ToArray();
        ReconcileRootlessRows(UnfiledProjects, unfiled);
        ReconcileRootlessRows(RecoveredProjects, recovered);
        OnPropertyChanged(nameof(HasUnfiledProjects));
        OnPropertyChanged(nameof(HasRecoveredProjects));
        return listings;
    }

    private void PruneStaleUnfiledReferences(IReadOnlyList<RootlessStoreListing> listings)
    {
        // One inventory read supplies the membership set. A path absent from that snapshot is dropped
        // from the recent files and the last project.
        var knownRootlessPaths = listings
            .Select(listing => Path.TrimEndingDirectorySeparator(listing.Layout.RootPath))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only paths recognised as unfiled store paths are candidates, so recent entries for
        // folder projects are never pruned here.
        HashSet<string> knownRecentPaths = _settings.Current.RecentFiles
            .Where(path => _projectLifecycle.IsUnfiledStorePath(path)
                && !knownRootlessPaths.Contains(CanonicalizePath(path)))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        bool removedLastProject = _settings.Current.LastProjectPath is { } lastPath
            && _projectLifecycle.IsUnfiledStorePath(lastPath)
            && !knownRootlessPaths.Contains(CanonicalizePath(lastPath));
        // Settings are applied and the recent list rebuilt only when something was actually
        // removed.
        if (knownRecentPaths.Count == 0 && !removedLastProject)
        {
            return;
        }

        _settings.Current.RecentFiles.RemoveAll(knownRecentPaths.Contains);
        if (removedLastProject)
        {
            _settings.Current.LastProjectPath = null;
        }

        _settings.Apply(_settings.Current);
        RebuildRecentProjectItems();
    }

    /// <summary>
    /// GetFullPath plus trimming lets, for example, "C:\a\b\" and "C:\a\b" match the trimmed
    /// inventory roots under the case-insensitive set.
    /// </summary>
    private static string CanonicalizePath(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

    /// <summary>
    /// Rebuilds a row collection from the given listings.
    /// </summary>
    private void ReconcileRootlessRows(
        System.Collections.ObjectModel.ObservableCollection<RootlessProjectItemViewModel> rows,
        IReadOnlyList<RootlessStoreListing> listings)
    {
        // A full rebuild rather than an in-place diff; row view models are recreated on every
        // refresh.
        rows.Clear();
        foreach (RootlessStoreListing listing in listings)
        {
            // Each row's open, move and discard commands capture this listing.
            RootlessStoreListing capturedListing = listing;
            rows.Add(new RootlessProjectItemViewModel(
                capturedListing,
                () => OpenRootlessProjectAsync(capturedListing),
                () => MoveRootlessProjectToFolderAsync(capturedListing),
                () => DiscardRootlessProjectAsync(capturedListing)));
        }
    }

    /// <summary>
    /// A null active root matches nothing, so with no active rootless project no listing is
    /// filtered out.
    /// </summary>
    private static bool IsActiveRoot(string candidateRoot, string? activeRoot)
        => activeRoot is not null
           && string.Equals(
               Path.TrimEndingDirectorySeparator(candidateRoot),
               Path.TrimEndingDirectorySeparator(activeRoot),
               StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Open a listed rootless store. Outside startup the store opens in a new window; during startup it
    /// opens in this window and the landing is hidden only when the open succeeded.
    /// </summary>
    private async Task OpenRootlessProjectAsync(RootlessStoreListing listing)
    {
        if (WindowResolver?.Invoke() is not { } window)
        {
            return;
        }

        // Outside startup the current project stays in this window and the listing opens in a new
        // process; a failed launch changes nothing here.
        if (!IsWarmingUp && !IsStartupLandingVisible)
        {
            // The override, when set, replaces the real relauncher.
            if (!(NewRootlessWindowLauncherOverride ?? AppRelauncher.TryLaunchNewRootlessWindow)(listing.Layout.RootPath))
            {
                _log.LogWarning("Could not launch a new Elvoro window for an unsaved project");
                await MessageDialog.NoticeAsync(
                    window,
                    "Could Not Open Project",
                    "Elvoro could not open a new window for this project. The current project remains open.",
                    MessageTone.Danger);
            }

            return;
        }

        if (await OpenSqliteProjectAsync(
                listing.Layout.RootPath,
                isRootless: true,
                window,
                CancellationToken.None))
        {
            // Only a successful open hides the landing.
            HideStartupPresentation();
        }

        // Runs whether or not the open succeeded, so the landing lists reflect the new active
        // store and leave it out.
        RefreshRootlessProjects();
    }

    internal Task OpenRootlessProjectForTestAsync(RootlessStoreListing listing)
        => OpenRootlessProjectAsync(listing);

    /// <summary>
    /// Run Save As for this rootless project. Outside startup this happens in a new window; otherwise the
    /// project is opened first if it is not already active, then Save As runs.
    /// </summary>
    private async Task MoveRootlessProjectToFolderAsync(RootlessStoreListing listing)
    {
        if (WindowResolver?.Invoke() is not { } owner)
        {
            return;
        }

        if (!IsWarmingUp && !IsStartupLandingVisible)
        {
            if (!(NewRootlessWindowSaveAsLauncherOverride ?? AppRelauncher.TryLaunchNewRootlessWindowForSaveAs)(listing.Layout.RootPath))
            {
                _log.LogWarning("Could not launch a new Elvoro window to file an unsaved project");
                await MessageDialog.NoticeAsync(
                    owner,
                    "Could Not Open Project",
                    "Elvoro could not open a new window for this project. The current project remains open.",
                    MessageTone.Danger);
            }

            return;
        }

        // Skips reopening when the listing is already the active rootless project; a failed open
        // aborts before Save As.
        if (!IsActiveRoot(listing.Layout.RootPath, _scope.StoreContext is { IsRootless: true } active ? active.RootPath : null)
            && !await OpenSqliteProjectAsync(listing.Layout.RootPath, isRootless: true, owner, CancellationToken.None))
        {
            return;
        }

        // Success hides the landing; any other result brings the landing back with the opened
        // project still active.
        if (await SaveAsSqliteAsync(owner))
        {
            HideStartupPresentation();
        }
        else
        {
            // Save As was cancelled or did not complete; return to the launch landing.
            ShowStartupLanding(false);
        }

        RefreshRootlessProjects();
    }

    internal Task MoveRootlessProjectToFolderForTestAsync(RootlessStoreListing listing)
        => MoveRootlessProjectToFolderAsync(listing);

    /// <summary>
    /// Discard an unfiled project that is not the active one. A store that could not be discarded is
    /// kept and the user is told so.
    /// </summary>
    private async Task DiscardRootlessProjectAsync(RootlessStoreListing listing)
    {
        // The active store is never discarded from here; the row is ignored.
        if (IsActiveRoot(listing.Layout.RootPath, _scope.StoreContext is { IsRootless: true } active ? active.RootPath : null))
        {
            return;
        }

        try
        {
            UnfiledStoreRetirementOutcome outcome = await _projectLifecycle.RetireRootlessStoreAsync(listing.Layout.StoreInstanceId);
            // A store kept because it changed is reported, yet the lists are still refreshed.
            if (outcome == UnfiledStoreRetirementOutcome.FailedUnchanged)
            {
                _statusNotifications.Notify("The unsaved project was kept because it could not be discarded.");
            }

            RefreshRootlessProjects();
        }
        catch (Exception ex)
        {
            // Any failure is reported; the store is kept.
            _log.LogWarning("Rootless project discard failed ({FailureCategory})", ex.GetType().Name);
            _statusNotifications.Notify("The unsaved project was kept because it could not be discarded.");
        }
    }

    /// <summary>
    /// Run Save As for the current rootless (unfiled) project from the filing nudge. No-ops if the
    /// project has since been filed or the user navigated to another project
    /// — both make this callback stale, so we re-check against <paramref name="expectedScope"/> first.
    /// </summary>
    private async Task MoveCurrentRootlessProjectToFolderAsync(ProjectScope expectedScope)
    {
        // Both the lifecycle's and this view model's scope must still be the one captured when the
        // nudge was raised; either changing means the callback is stale.
        if (!ReferenceEquals(_projectLifecycle.ActiveScope, expectedScope) || !ReferenceEquals(_scope, expectedScope))
        {
            return;
        }

        // Also a no-op if the project was already filed, because a filed store is no longer
        // rootless.
        if (WindowResolver?.Invoke() is not { } owner || _scope.StoreContext is not { IsRootless: true })
        {
            return;
        }

        await SaveAsSqliteAsync(owner);
        RefreshRootlessProjects();
    }

    /// <summary>
    /// One-shot per session: once a rootless project has been materialized (or has been mutated),
    /// surface a non-modal notification offering to file it in a folder.
    /// </summary>
    private void NudgeUnfiledProjectIfNeeded()
    {
        // Fires at most once per view model lifetime because of _filingNudgeShown, and only for a
        // rootless store that was materialized or changed since attach.
        if (_filingNudgeShown || _scope.StoreContext is not { IsRootless: true } context
            || !(context.IsMaterialized || _scope.HasMutatedSinceAttach))
        {
            return;
        }

        _filingNudgeShown = true;
        // Captured so the callback can detect a later project switch.
        ProjectScope expectedScope = _scope;
        string projectName = RootlessProjectItemViewModel.DisplayNameFor(_project.ActiveWorkspace.Name);
        _statusNotifications.Notify(
            $"{projectName} isn't saved to a folder yet. Choose one?",
            "Choose folder",
            () => _ = MoveCurrentRootlessProjectToFolderAsync(expectedScope));
    }

    /// <summary>
    /// Open Sample: stages the chosen sample as a fresh store and opens it; the landing is hidden only
    /// when the open succeeded.
    /// </summary>
    [RelayCommand]
    private async Task OpenSample(string sampleId)
    {
        if (WindowResolver?.Invoke() is not { } window)
        {
            return;
        }

        SampleProjectDescriptor? descriptor = SampleProjectCatalog.Samples
            .FirstOrDefault(sample => sample.Id == sampleId);
        if (descriptor is null)
        {
            _log.LogWarning("Open Sample requested an unknown sample id '{SampleId}'", sampleId);
            return;
        }

        string destinationRoot;
        try
        {
            destinationRoot = await StageSampleProjectAsync(descriptor);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Sample project generation failed for '{SampleId}'", descriptor.Id);
            await MessageDialog.NoticeAsync(
                window,
                "Could Not Create Sample",
                "Elvoro could not generate the sample project. The current project remains open and unchanged.",
                MessageTone.Danger);
            return;
        }

        if (await OpenSqliteProjectAsync(
                destinationRoot,
                isRootless: false,
                window,
                CancellationToken.None,
                recordAsStartupProject: false))
        {
            HideStartupPresentation();
        }
    }

    /// <summary>
    /// Generate and save a sample store under the samples scratch root, returning its project root.
    /// </summary>
    private static async Task<string> StageSampleProjectAsync(SampleProjectDescriptor descriptor)
    {
        // A fresh GUID suffix in "N" format, for example "novel-3f2a…", gives each opening of the
        // same sample its own root.
        string destinationRoot = Path.Combine(
            SamplesScratchRoot(),
            $"{descriptor.Id}-{Guid.NewGuid():N}");
        await StageSampleProjectAtAsync(descriptor, destinationRoot);
        return destinationRoot;
    }

    private static async Task StageSampleProjectAtAsync(SampleProjectDescriptor descriptor, string destinationRoot)
    {
        // The root directory must exist before media are materialized into it and before the store
        // file is created.
        Directory.CreateDirectory(destinationRoot);
        string destinationPath = Path.Combine(destinationRoot, "project.elvoro");
        using var mutationEvents = new MutationEvents();
        ProjectManager project = descriptor.Factory(mutationEvents);
        descriptor.MaterializeMedia?.Invoke(project, destinationRoot);
        var storeInstanceId = StoreInstanceId.New();
        var collector = new ProjectRecordCollector(destinationRoot);
        ProjectRecordSnapshot recordSnapshot = collector.Collect(
            project,
            storeInstanceId,
            priorVerifiedAssets: null);
        using var session = ProjectStoreSession.CreateNew(
            destinationPath,
            recordSnapshot.Identity);
        ProjectStoreSaveResult saveResult = await SqliteProjectWriter.SaveAsync(
            session,
            recordSnapshot,
            CancellationToken.None);
        // A save that did not commit is turned into an exception so OpenSample reports it through
        // its normal failure dialog.
        if (!saveResult.IsSuccess)
        {
            throw new InvalidOperationException(
                $"Sample project save did not commit (outcome={saveResult.Outcome}).");
        }
    }

    /// <summary>
    /// The New Project modal's sample-creation entry: asks for a new root folder and creates the sample
    /// there. Expected conditions return false.
    /// </summary>
    private async Task<bool> CreateSampleProjectFromDialogAsync(string sampleId, Window window)
    {
        SampleProjectDescriptor? descriptor = SampleProjectCatalog.Samples
            .FirstOrDefault(sample => sample.Id == sampleId);
        if (descriptor is null)
        {
            _log.LogWarning("New Project sample selection had an unknown sample id '{SampleId}'", sampleId);
            return false;
        }

        // Save As semantics: the chosen location holds the new root folder.
        string? destinationRoot = await _pathService.ChooseSaveAsRootAsync(
            window,
            descriptor.DisplayName + " Sample");
        // Null means the user cancelled the folder choice; this is an expected condition and
        // returns false with no message.
        if (destinationRoot is null)
        {
            return false;
        }

        return await CreateSampleProjectAtAsync(descriptor, destinationRoot, window);
    }
}
