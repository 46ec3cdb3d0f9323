/*
 * Imports reviewed reader packages into a beta feedback group and lets the owner create and rename
 * those groups. The Import command gets files from ImportDelegate, picks a destination with
 * ResolveImportDestinationAsync, then passes them to ImportReviewedPackages. That method reads and
 * vets each file, keeps refusals per file, and hands the surviving batches to ApplyImportBatches,
 * which records one undoable history command. Each successful history command is followed by
 * RebuildSummary and _requestFlush. Failures are reported by replacing ImportWarnings.
 */
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Elvoro.AppDomain.Library.StoryPosition;
using Elvoro.AppDomain.BetaReading;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.Commands.AppDomain.BetaReading;
using Elvoro.Commands.AppDomain.Library;
using Elvoro.Commands.AppDomain.Library.StoryPosition;
using Elvoro.AvaloniaUI.Dialogs;
using Elvoro.AvaloniaUI.Shell.Files;
using Elvoro.AvaloniaUI.Shell;
using Elvoro.AvaloniaUI.Composition;
using Elvoro.Persistence.ViewerArtifact;
using Elvoro.Core.CommandCore;
using Elvoro.AppDomain.GlobalSupport.Naming;
using Elvoro.Commands.AppDomain.Project;
using Elvoro.AppDomain.Workspace;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

public partial class BetaReadingViewModel : NavigableSectionViewModel
{
    /// <summary>
    /// The library's scene rows under the current frame: in the whole library when unrestricted, under the
    /// selection when restricted (design 5). Empty until the selection has been applied.
    /// </summary>
    private IReadOnlyList<BetaFeedbackSceneRow> CollectSceneRows() =>
        BetaFeedbackSceneWalk.Collect(_project.LibraryManager, ActiveFolderScope, ActiveRequiredSceneIds, HasFolderRestriction, ActiveRootSceneIds);

    /// <summary>Unit rows under the current frame; see <see cref="CollectSceneRows"/>.</summary>
    private IReadOnlyList<BetaFeedbackUnitRow> CollectUnitRows(BetaFeedbackSheetUnit unit) =>
        BetaFeedbackSceneWalk.CollectUnits(_project.LibraryManager, ActiveFolderScope, unit, ActiveRequiredSceneIds, HasFolderRestriction, ActiveRootSceneIds);

    /// <summary>
    /// Takes the same frame arguments as the two collectors above, so the sequence numbers line up
    /// with the rows they return.
    /// </summary>
    private IReadOnlyDictionary<Guid, int> BuildSequence() =>
        BetaFeedbackSceneWalk.DfsSequence(_project.LibraryManager, ActiveFolderScope, ActiveRequiredSceneIds, HasFolderRestriction, ActiveRootSceneIds);

    /// <summary>Tells the owner a file was saved and offers to show it in its folder.</summary>
    private void NotifyFileSaved(string? savedPath)
    {
        // A null or blank path means nothing was written, so no toast is shown.
        if (string.IsNullOrWhiteSpace(savedPath)) return;
        // The notification service is optional; the reveal action captures savedPath for when the
        // owner clicks it.
        _statusNotifications?.Notify($"Saved {Path.GetFileName(savedPath)}",
            "Show in folder", () => FileSystemReveal.Reveal(savedPath));
    }

    /// <summary>
    /// The toolkit generates an async ImportCommand from this method.
    /// </summary>
    [RelayCommand]
    private async Task Import()
    {
        // Captured so that, after each await, the code can tell whether the delegate was replaced
        // in the meantime.
        var delegateRef = ImportDelegate;
        if (delegateRef == null)
        {
            return;
        }

        IReadOnlyList<BetaFeedbackImportFile> files;
        try
        {
            // Cancelling the file dialog ends the import quietly and leaves earlier warnings in
            // place.
            files = await delegateRef();
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception) // A dialog that will not open fails the whole import, with words an owner can act on.
        {
            ImportWarnings = ["Could not open those reviewed packages. No feedback was imported."];
            return;
        }

        // If a different delegate was installed while the dialog was open, these results belong to
        // a stale binding and are dropped.
        if (!ReferenceEquals(ImportDelegate, delegateRef))
        {
            return;
        }
        // An empty or null selection does nothing.
        if (files == null || files.Count == 0)
        {
            return;
        }

        // The file names go to the picker for display, and the preselected group is offered as its
        // default.
        var destination = await ResolveImportDestinationAsync([.. files.Select(file => file.Name)],
            PreselectedImportGroupId);
        // A null destination means the picker was cancelled, a blank new name was given, or
        // creating the group was refused.
        if (destination is not { } destinationGroupId)
        {
            return;
        }

        // Checked again because the destination picker was a second await.
        if (!ReferenceEquals(ImportDelegate, delegateRef))
        {
            return;
        }

        ImportReviewedPackages(files, destinationGroupId);
    }

    /// <summary>
    /// Without a picker delegate the choice is automatic: the preselected group if it is offered,
    /// else the first option, else null. With options [A, B], preselected C and excludedGroupId B,
    /// the options become [A] and A is chosen.
    /// </summary>
    private async Task<Guid?> ResolveImportDestinationAsync(
        IReadOnlyList<string> fileNames,
        Guid preselectedGroupId,
        BetaImportTargetPurpose purpose = BetaImportTargetPurpose.Import,
        Guid? excludedGroupId = null)
    {
        // Summaries with no id or an empty id cannot be targets, and the excluded group is
        // filtered out. A null excludedGroupId excludes nothing.
        var options = FeedbackGroupSummaries
            .Where(group => group.GroupId is { } id && id != Guid.Empty && id != excludedGroupId)
            .Select(group => new BetaImportTargetOption(group.GroupId!.Value, group.Label, group.ResponseText))
            .ToList();
        var delegateRef = ImportTargetDelegate;

        if (delegateRef == null)
        {
            return options.Any(option => option.GroupId == preselectedGroupId)
                ? preselectedGroupId
                : options.Count > 0 ? options[0].GroupId : null;
        }

        // When there are no options the picker still opens, with Guid.Empty as its default.
        var defaultGroupId = options.Any(option => option.GroupId == preselectedGroupId)
            ? preselectedGroupId
            : options.Count > 0 ? options[0].GroupId : Guid.Empty;

        var choice = await delegateRef(new BetaImportTargetRequest(options, defaultGroupId, fileNames, purpose));
        if (choice is null)
        {
            return null;
        }

        // A chosen existing group takes precedence over any typed new name.
        if (choice.ExistingGroupId is { } existing && existing != Guid.Empty)
        {
            return existing;
        }

        // A name that trims to nothing creates no group and cancels the import.
        var newName = choice.NewGroupName.Trim();
        return newName.Length == 0
            ? null
            : CreateGroupNamed(newName);
    }

    private Guid? CreateGroupNamed(string requestedName)
    {
        // Matching ignores case, so typing "round one" when "Round One" exists reuses that group
        // without running a command.
        var existing = _project.BetaFeedback.Groups.FirstOrDefault(group =>
            string.Equals(group.Name, requestedName, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            return existing.Id;
        }

        // The id is generated before the command runs so it can be returned once the group exists.
        var created = Guid.NewGuid();
        var result = ExecuteHistoryCommand(new CreateBetaFeedbackGroupCommand(
            () => _project.BetaFeedback,
            created,
            requestedName));
        if (!result.Success)
        {
            // The single refusal message replaces any earlier warnings.
            ImportWarnings = [GroupRefusalMessage(result)];
            return null;
        }

        RebuildSummary();
        _requestFlush();
        return created;
    }

    /// <summary>The command core's own words when it has them; a generic refusal otherwise.</summary>
    private static string GroupRefusalMessage(CommandResult result)
    {
        // Falls back to the generic text when the error, or its message, is null or whitespace.
        if (!string.IsNullOrWhiteSpace(result.Error?.Message))
        {
            return result.Error!.Message;
        }
        return "That feedback group could not be created.";
    }

    private void ImportReviewedPackages(
        IReadOnlyList<BetaFeedbackImportFile> files,
        Guid destinationGroupId)
    {
        // A null list throws; an empty one simply returns.
        ArgumentNullException.ThrowIfNull(files);
        if (files.Count == 0) return;

        // Reviewed copies are stored under the project root, so an unsaved project cannot import.
        if (ProjectRoot is not { } projectRoot)
        {
            ImportWarnings = ["Save the project before importing reader files: the copy each reader reviewed is kept beside the project."];
            return;
        }

        // Valid ids are computed once and shared by every file in this import.
        var validScenes = ValidSceneIds();
        var validFolders = ValidFolderIds();
        var currentProject = _project.Workspaces.Select(workspace => workspace.Id).ToHashSet();

        var batches = new List<BetaFeedbackImportBatch>(files.Count);
        var refusals = new List<string>();
        // retained tracks the artifact ids already handled in this run, so a package sent twice is
        // stored only once.
        var snapshotStore = new ReviewSnapshotStore(projectRoot);
        var snapshotScenes = new ReviewSnapshotProse(snapshotStore);
        var retained = new HashSet<Guid>();
        foreach (var file in files)
        {
            ReviewedPackageImport package;
            try
            {
                package = ReviewedPackageReader.Read(
                    file.Path,
                    validScenes,
                    validFolders,
                    _project.LibraryManager.MetricRegistry);
            }
            catch (Exception exception) when (exception is IOException
                or UnauthorizedAccessException or InvalidDataException)
            {
                // A cloud-only or sync-mid-write file is a per-file failure, not a whole-import one — the
                // other chosen packages still land.
                refusals.Add($"{file.Name}: {exception.Message}");
                // The file is skipped and the loop moves on to the next package.
                continue;
            }

            // A package with no response sets has nothing to import.
            if (package.ResponseSets.Count == 0)
            {
                // A blank template: a real, refusal-worthy state an owner can fix by answering.
                refusals.Add($"{file.Name}: no reader answers were written into this package yet.");
                continue;
            }

            // A package reviewed against a different project is refused before anything is written.
            var reviewedWorkspaces = package.ResponseSets
                .SelectMany(responseSet => responseSet.Result.Imported)
                .Select(entry => entry.WorkspaceId)
                .Where(workspaceId => workspaceId != Guid.Empty)
                .ToHashSet();
            // A package whose entries carry no non-empty workspace id passes this check. One is
            // refused only when it names workspaces and none of them is open.
            if (reviewedWorkspaces.Count > 0 && !reviewedWorkspaces.Overlaps(currentProject))
            {
                var origin = string.IsNullOrWhiteSpace(package.ProjectDisplayName)
                    ? "a different project"
                    : $"a different project (\"{package.ProjectDisplayName}\")";
                refusals.Add($"{file.Name}: reviewed against {origin}, not the open one. Not imported.");
                continue;
            }

            try
            {
                // A reader may send the same package twice. Its artifact id still names the exact draft retained for
                // first import, so every answer remains against the question text, order, and prose they reviewed.
                if (retained.Add(package.ArtifactId) && !snapshotStore.Contains(package.ArtifactId))
                {
                    // The whole package file is stored under its artifact id. This happens only
                    // the first time that id is seen in this import and only when the store does
                    // not already hold it.
                    snapshotStore.Retain(package.ArtifactId, File.ReadAllBytes(file.Path));
                }
                // Collects every scene the reader touched, from scene-targeted answers and from
                // annotations, without duplicates.
                var answeredScenes = package.ResponseSets
                    .SelectMany(responseSet => responseSet.Result.Imported)
                    .Where(entry => entry.TargetKind == BetaFeedbackTargetKind.Scene)
                    .Select(entry => entry.TargetId)
                    .Concat(package.ResponseSets
                        .SelectMany(responseSet => responseSet.Annotations)
                        .Select(annotation => annotation.SceneId))
                    .Distinct()
                    .ToList();
                // Every such scene must resolve in the retained snapshot, or the whole file is
                // refused.
                if (answeredScenes.Any(sceneId => snapshotScenes.Scene(package.ArtifactId, sceneId) is null))
                {
                    refusals.Add($"{file.Name}: its retained source draft could not resolve every reviewed scene. Not imported.");
                    continue;
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                or InvalidDataException or ArgumentException)
            {
                // Store or read failures refuse only this file; batches from earlier files are
                // kept.
                refusals.Add($"{file.Name}: its source draft could not be retained. Not imported.");
                continue;
            }

            // Each response set becomes its own batch labelled with the file name, so one file can
            // produce several batches.
            batches.AddRange(package
                .ResponseSets
                .Select(responseSet => responseSet.ToBatch(file.Name)));
        }

        // With no batches nothing is applied. The collected refusals are shown, or a generic
        // message if none were recorded.
        if (batches.Count == 0)
        {
            ImportWarnings = refusals.Count > 0
                ? refusals
                : ["Those packages carried no reader answers. No feedback was imported."];
            return;
        }

        // Refusals travel along as warnings, so a partial import still reports the files it
        // skipped.
        ApplyImportBatches(batches, destinationGroupId, refusals);
    }

    private HashSet<Guid> ValidSceneIds()
    {
        var ids = new HashSet<Guid>();
        foreach (var workspace in _project.Workspaces)
        {
            // Scenes are gathered from all three position trees and from the workspace's own scene
            // list, across every workspace, into one set.
            var roots = new[] { workspace.StoryScenePosition, workspace.OffScreenScenePosition, workspace.PotentialScenePosition };
            foreach (var scene in roots.SelectMany(root => root.GetAllOfType<SceneData>()))
            {
                ids.Add(scene.Id.Value);
            }

            foreach (var scene in workspace.Workspace.GetAllScenes())
            {
                ids.Add(scene.Scene.Data.Id.Value);
            }
        }
        return ids;
    }

    private HashSet<Guid> ValidFolderIds()
    {
        var ids = new HashSet<Guid>();
        foreach (var workspace in _project.Workspaces)
        {
            var roots = new[] { workspace.StoryScenePosition, workspace.OffScreenScenePosition, workspace.PotentialScenePosition };
            // Folders are taken only from the three position trees.
            foreach (var folder in roots.SelectMany(root => root.GetAllOfType<SceneFolder>()))
            {
                ids.Add(folder.Id.Value);
            }
        }
        return ids;
    }

    private void ApplyImportBatches(
        IReadOnlyList<BetaFeedbackImportBatch> batches,
        Guid destinationGroupId,
        IReadOnlyList<string>? warnings = null)
    {
        ArgumentNullException.ThrowIfNull(batches);
        if (batches.Count == 0) return;

        // A batch with no report counts as an empty one in the combined report.
        var aggregateReport = BetaFeedbackImportReport.Combine(
            batches.Select(batch => batch.Report ?? BetaFeedbackImportReport.Empty).ToList());
        // Preview on a shallow clone, then record the command for undo/redo.
        var summary = _project.BetaFeedback.CloneShallow().ImportMany(batches, destinationGroupId);
        var outcome = ExecuteHistoryCommand(new BetaFeedbackImportCommand(() => _project.BetaFeedback, batches, destinationGroupId));
        // A failed command leaves warnings, selection and summary untouched.
        if (!outcome.Success)
        {
            return;
        }

        // Runs only once the command has succeeded.
        ForgetRetainedSnapshots();
        // Warnings from this import replace earlier ones; a null list clears them.
        ImportWarnings = warnings ?? [];
        // The destination becomes the selected group before the summary is rebuilt.
        _selectedFeedbackGroupId = destinationGroupId;
        // A group id with no matching group shows as "No group".
        var destinationName = _project.BetaFeedback.Groups.FirstOrDefault(group => group.Id == destinationGroupId)?.Name
            ?? "No group";
        _statusNotifications?.Notify(FormatImportToast(
            summary.AddedCount + summary.UpdatedCount,
            batches.Count,
            destinationName,
            aggregateReport.OrphanTargets.Count));
        RebuildSummary();
        _requestFlush();
        // The feedback data has changed, so the clear command's availability must be re-evaluated.
        ClearImportedFeedbackCommand.NotifyCanExecuteChanged();
    }

    /// <summary>The one place an import reports what landed. Count first; drift is folded in only when
    /// there is some, so a clean import reads exactly as it always has.</summary>
    private static string FormatImportToast(int responseCount, int fileCount, string groupName, int orphanPlaceCount)
    {
        // With 1 response from 3 files into "Round 1" this yields "Imported 1 response from 3
        // files into Round 1."; N0 adds digit grouping in the current culture.
        var message = $"Imported {responseCount:N0} response{Plural(responseCount)} from {fileCount:N0} file{Plural(fileCount)} into {groupName}.";
        if (orphanPlaceCount == 0)
        {
            return message;
        }
        // With 2 orphaned places the message gains " 2 places are no longer in this story."
        var drift = orphanPlaceCount == 1
            ? "1 place is no longer in this story."
            : $"{orphanPlaceCount:N0} places are no longer in this story.";
        return $"{message} {drift}";
    }

    private static string Plural(int count) => count == 1 ? string.Empty : "s";

    [RelayCommand]
    private async Task LoadSampleFeedback(Guid? feedbackGroupId)
    {
        await Task.CompletedTask;
    }

    /// <summary>
    /// Asks the shell to put the rail row for this group into inline rename once, immediately after it is
    /// created.
    /// </summary>
    public event Action<BetaFeedbackGroupSummaryVm>? InlineRenameRequested;

    [RelayCommand]
    private void CreateFeedbackGroup()
    {
        // The new id is kept so the rail row can be found by identity afterwards.
        var groupId = Guid.NewGuid();
        var result = ExecuteHistoryCommand(new CreateBetaFeedbackGroupCommand(() => _project.BetaFeedback, groupId, UniqueNewGroupName()));
        if (!result.Success)
        {
            ImportWarnings = [GroupRefusalMessage(result)];
            return;
        }

        _selectedFeedbackGroupId = groupId;
        RebuildSummary();
        _requestFlush();

        // Exact identity, not the name.
        if (FeedbackGroupSummaries.FirstOrDefault(row => row.GroupId == groupId) is { } created)
        {
            // Selects the new row first, then asks the shell to start an inline rename on it.
            SelectedRailItem = created;
            InlineRenameRequested?.Invoke(created);
        }
    }

    /// <summary>
    /// A candidate is accepted only when no existing group already has that name.
    /// </summary>
    private string UniqueNewGroupName() =>
        UniqueNameGenerator.Generate(NewGroupBaseName, candidate => !_project.BetaFeedback.HasGroupNamed(candidate), 2);

    /// <summary>
    /// Renames a feedback group through history. Blank names and unchanged names are ignored.
    /// </summary>
    public void CommitFeedbackGroupRename(Guid groupId, string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        var trimmed = name.Trim();
        var group = _project.BetaFeedback.Groups.FirstOrDefault(candidate => candidate.Id == groupId);
        // Comparison is ordinal, so a case-only change such as "round" to "Round" is still
        // committed.
        if (groupId == Guid.Empty || group is null || trimmed.Length == 0 || string.Equals(group.Name, trimmed, StringComparison.Ordinal))
        {
            return;
        }

        try
        {
            // A refused command returns silently, with no warning and no toast.
            if (!ExecuteHistoryCommand(new RenameBetaFeedbackGroupCommand(() => _project.BetaFeedback, groupId, trimmed)).Success)
            {
                return;
            }
            RebuildSummary();
            _requestFlush();
            _statusNotifications?.Notify($"Renamed feedback group to '{trimmed}'");
        }
        catch (ArgumentException exception)
        {
            // Argument errors from the rename are shown to the owner instead of propagating.
            ImportWarnings = [exception.Message];
        }
    }

    private bool CanDeleteFeedbackGroup()
    {
        // True only when a non-empty group is selected and that group still exists in the project.
        return _selectedFeedbackGroupId is { } groupId
               && groupId != Guid.Empty
               && _project.BetaFeedback.Groups.Any(group => group.Id == groupId);
    }
}
