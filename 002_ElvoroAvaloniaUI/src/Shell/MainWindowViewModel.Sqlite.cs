/*
 * Handles the shell's SQLite project operations: reloading the active project, saving it in place,
 * and saving a copy to a new root. Each of the three persistence operations hands the actual
 * transition to _projectLifecycle, passing staging callbacks that wrap _pathService activations in
 * installation objects. A failure is logged and then sent to SqliteFailureReporter when it is set,
 * or shown as a modal notice otherwise. Every failure comes back as false, and nothing is rethrown
 * inside the try blocks. The last handlers switch the shell to the Library section after
 * navigating it to a tag or background note.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Microsoft.Extensions.Logging;
using Elvoro.AppDomain;
using Elvoro.AppDomain.Map;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Workspace;
using Elvoro.Commands;
using Elvoro.Core.Ids;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elvoro.AvaloniaUI.Analytics.ViewModels;
using Elvoro.AvaloniaUI.BetaReading.ViewModels;
using Elvoro.AvaloniaUI.Composition;
using Elvoro.AvaloniaUI.Dialogs;
using Elvoro.AvaloniaUI.Export.ViewModels;
using Elvoro.AvaloniaUI.Library.ViewModels;
using Elvoro.AvaloniaUI.Workspace.ViewModels;
using Elvoro.AvaloniaUI.Effects;
using Elvoro.AvaloniaUI.Settings;
using Elvoro.AvaloniaUI.Shell.Files;
using Elvoro.Persistence;

namespace Elvoro.AvaloniaUI.Shell;

public partial class MainWindowViewModel : ViewModelBase, IAmbientRendererSource
{
    async Task<bool> ReloadActiveSqliteProjectAsync(Window? owner, bool reportFailure = true)
    {
        // These values are captured before the reload because the reload may install a new scope.
        // Capturing them first lets the completion log show the state before and after the reload
        // side by side.
        ProjectSqliteStoreContext? sourceStore = _scope.StoreContext;
        long? expectedGeneration = sourceStore?.Session?.ExpectedSaveGeneration;
        bool sessionUnsafe = sourceStore?.Session?.IsUnsafe == true;
        bool scopeQuarantined = _scope.IsQuarantined;
        _log.LogDebug(
            "Active SQLite reload started (projectId={ProjectId}, expectedGeneration={ExpectedGeneration}, sessionUnsafe={SessionUnsafe}, scopeQuarantined={ScopeQuarantined}, reportFailure={ReportFailure})",
            _scope.Project.Id,
            expectedGeneration,
            sessionUnsafe,
            scopeQuarantined,
            reportFailure);
        try
        {
            // The lifecycle calls back with the candidate scope, an ownership source and the
            // project root, and staging turns these into an installation. Only the Applied status
            // counts as success. Any other status returns false quietly, without showing a dialog.
            var status = await _projectLifecycle.ReloadAsync((candidate, ownershipSource, projectRoot) =>
                StageSqliteScopeInstallation(candidate, ownershipSource, projectRoot));
            bool applied = status == ProjectLifecycleTransitionStatus.Applied;

            _log.LogInformation(
                "Active SQLite reload completed (projectId={ProjectId}, status={Status}, applied={Applied}, expectedGenerationBefore={ExpectedGenerationBefore}, resultingGeneration={ResultingGeneration}, sessionUnsafeBefore={SessionUnsafeBefore}, scopeQuarantinedBefore={ScopeQuarantinedBefore}, sessionUnsafeAfter={SessionUnsafeAfter}, scopeQuarantinedAfter={ScopeQuarantinedAfter})",
                _scope.Project.Id,
                status,
                applied,
                expectedGeneration,
                _scope.StoreContext?.Session?.ExpectedSaveGeneration,
                sessionUnsafe,
                scopeQuarantined,
                _scope.StoreContext?.Session?.IsUnsafe == true,
                _scope.IsQuarantined);
            return applied;
        }
        catch (Exception exception)
        {
            _log.LogError(
                exception,
                "Active SQLite committed-generation reload failed (projectId={ProjectId}, expectedGeneration={ExpectedGeneration}, sessionUnsafe={SessionUnsafe}, scopeQuarantined={ScopeQuarantined})",
                _scope.Project.Id,
                expectedGeneration,
                sessionUnsafe,
                scopeQuarantined);
            // Passing reportFailure as false lets a caller suppress all UI. The exception is still
            // logged and the method still returns false.
            if (reportFailure)
            {
                // The override receives the original exception, and it replaces the dialog
                // completely.
                if (SqliteFailureReporter is { } reportFailureOverride)
                    await reportFailureOverride(exception);
                else
                {
                    await MessageDialog.NoticeAsync(
                        owner,
                        "Could Not Reload Project",
                        "The active project remains open. Its committed generation could not be validated for reload.",
                        MessageTone.Danger,
                        "OK");
                }
            }

            return false;
        }
    }

    async Task<bool> SaveCurrentSqliteAsync(Window? owner)
    {
        try
        {
            // A quarantined scope or an unsafe session ends the save at once with false. No
            // lifecycle call is made and no failure dialog is shown, so the caller alone decides
            // what the user sees.
            if (_scope.IsQuarantined || _scope.StoreContext?.Session?.IsUnsafe == true)
                return false;

            var result = await _projectLifecycle.SaveCurrentAsync();
            // A null result counts as a failure, and its outcome is logged as the text "null".
            bool saved = result?.IsSuccess == true;
            if (!saved)
            {
                _log.LogWarning(
                    "Lifecycle persistence did not commit (outcome={Outcome})",
                    result?.Outcome.ToString() ?? "null");
                // This passes the same text that ReportSaveFailureAsync would use by default.
                await ReportSaveFailureAsync(owner, ComposeSaveFailureBody());
            }
            return saved;
        }
        catch (Exception exception)
        {
            _log.LogWarning(exception, "Attempted lifecycle persistence failed");
            // This path logs the caught exception, but the reporter below never receives it.
            await ReportSaveFailureAsync(owner);
            return false;
        }
    }

    private async Task ReportSaveFailureAsync(Window? owner, string? body = null)
    {
        // The override always receives a new generic IOException, not the underlying cause.
        // Callers that use the override see only that a save failed.
        if (SqliteFailureReporter is { } reportFailure)
            await reportFailure(new IOException("Project save failed."));
        else
        {
            await MessageDialog.NoticeAsync(
                owner,
                "Save failed",
                body ?? ComposeSaveFailureBody(),
                MessageTone.Danger,
                "OK");
        }
    }

    private static string ComposeSaveFailureBody() =>
        "Elvoro couldn't write the project file. Your edits remain safe in this session, but they have not been saved to disk. Try Save As to preserve this session as a new copy.";

    async Task<bool> SaveAsSqliteAsync(Window? owner)
    {
        // The chooser override is used when it is set; otherwise the path service asks for the
        // root. A null root, for example from a cancelled chooser, returns false before any
        // lifecycle call.
        var destinationRoot = SaveAsRootChooserOverride is { } chooseSaveAsRoot
            ? await chooseSaveAsRoot(owner!)
            : await _pathService.ChooseSaveAsRootAsync(owner!, suggestedName: null);
        if (destinationRoot is null)
            return false;

        return await SaveAsSqliteToAsync(destinationRoot, owner);
    }

    async Task<bool> SaveAsSqliteToAsync(string destinationRoot, Window? owner)
    {
        // This check runs outside the try block. A null or blank root therefore throws to the
        // caller and is neither reported nor turned into false.
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationRoot);
        // The root is made absolute and its trailing separator is dropped. For example, with the
        // working directory at /work, "out/" becomes "/work/out/" and then "/work/out".
        string fullDestinationRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(destinationRoot));

        try
        {
            // The result counts as success only when the lifecycle reports Applied. Exceptions
            // from staging or from the barrier callbacks land in the catch block below.
            var status = await _projectLifecycle.SaveAsAsync(
                fullDestinationRoot,
                StageSaveAsInstallation,
                SaveAsCandidateAdmissionBarrier,
                RootlessRetirementFault);
            return status == ProjectLifecycleTransitionStatus.Applied;
        }
        catch (Exception exception)
        {
            _log.LogError(exception, "SQLite Save As failed");
            if (SqliteFailureReporter is { } reportFailure)
                await reportFailure(exception);
            else
            {
                await MessageDialog.NoticeAsync(
                    owner,
                    "Could Not Save Project",
                    "Elvoro couldn't save a copy of the project to the new location. The current project was left open and unchanged. Choose a different location and try again.",
                    MessageTone.Danger,
                    "OK");
            }
            return false;
        }
    }

    /// <summary>
    /// These wrappers expose the private operations to tests without changing their behaviour.
    /// </summary>
    internal Task<bool> SaveCurrentSqliteForTestAsync(Window? owner) => SaveCurrentSqliteAsync(owner);

    internal Task<bool> OpenSqliteProjectForTestAsync(string rootPath, bool isRootless, Window? owner, CancellationToken cancellationToken = default)
        => OpenSqliteProjectAsync(rootPath, isRootless, owner, cancellationToken);

    internal Task<bool> SaveAsSqliteForTestAsync(string destinationRoot, Window? owner) => SaveAsSqliteToAsync(destinationRoot, owner);

    internal Task<bool> ReloadActiveSqliteForTestAsync(Window? owner) => ReloadActiveSqliteProjectAsync(owner);

    private IProjectScopeInstallation StageSqliteScopeInstallation(
        ProjectScope candidate,
        ProjectSqliteStoreContext? ownershipSource,
        string projectRoot,
        bool recordAsStartupProject = true)
    {
        // A candidate scope without a SQLite context cannot be staged, so it fails here before any
        // activation is created.
        ProjectSqliteStoreContext stagedStore = candidate.StoreContext
            ?? throw new InvalidOperationException("The candidate has no SQLite context.");
        // A null ownershipSource means a fresh activation of the root. Otherwise a reload
        // activation is built from both the existing ownership source and the newly staged store.
        var activation = ownershipSource is null
            ? _pathService.StageSqliteActivation(projectRoot)
            : _pathService.StageSqliteReloadActivation(ownershipSource, stagedStore, projectRoot);
        // The installation receives both the current scope and the candidate. The reload callback
        // relies on the default, so reloads are recorded as the startup project.
        return new ShellScopeInstallation(this, _scope, candidate, activation, projectRoot, recordAsStartupProject);
    }

    /// <summary>
    /// Save As always stages a fresh activation of the destination root, with no ownership source
    /// involved.
    /// </summary>
    private IProjectScopeInstallation StageSaveAsInstallation(string projectRoot)
        => new ShellSaveAsInstallation(this, _pathService.StageSqliteActivation(projectRoot), projectRoot);

    private void OnOpenTagInLibraryRequested(TagId tagId)
    {
        // The Library is initialized before navigation so that NavigateToTag has a loaded view to
        // act on. The section is switched only after navigation.
        Library.EnsureInitialized();
        Library.NavigateToTag(tagId.Value);
        ActiveSection = "Library";
    }

    private void OnOpenBackgroundNoteInLibraryRequested(Guid noteId)
    {
        Library.EnsureInitialized();
        Library.NavigateToBackgroundNote(noteId);
        ActiveSection = "Library";
    }

    /// <summary>
    /// This overload unwraps the typed id and reuses the Guid handler, so both entry points behave
    /// identically.
    /// </summary>
    private void OnOpenNoteInLibraryRequested(BackgroundNoteId noteId) =>
        OnOpenBackgroundNoteInLibraryRequested(noteId.Value);
}
