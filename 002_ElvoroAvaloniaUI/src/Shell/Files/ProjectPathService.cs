/*
 * Holds the current project root and drives the Avalonia pickers and prompts that choose locations
 * for opening projects, manuscripts and Scrivener projects, saving as, viewer exports and
 * recovery. Pickers start near the parent of the current project or a given root, and fall back to
 * the user's documents folder. Results are full local paths, or null when the user cancels, the
 * item has no local path, or a name check fails. CurrentProjectRoot changes only through staged
 * installations: create one, Apply it, then Commit or Rollback, where Rollback restores the root
 * captured at creation. PushRecentPath keeps a most-recent-first list capped at eight entries.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Elvoro.AvaloniaUI.Composition;
using Elvoro.AvaloniaUI.Dialogs;
using Elvoro.AvaloniaUI.Support;
using Elvoro.VisualCore.Guidance;

namespace Elvoro.AvaloniaUI.Shell.Files;

public sealed class ProjectPathService
{
    /// <summary>
    /// A staged change to CurrentProjectRoot. Apply makes the change visible, Commit keeps it, and
    /// Rollback undoes it unless the change was already committed or rolled back.
    /// </summary>
    internal interface IProjectPathInstallation : IDisposable
    {
        void Apply();
        void Commit();
        void Rollback();
    }
    /// <summary>
    /// Longest list PushRecentPath keeps; older entries fall off the end.
    /// </summary>
    private const int MaxRecentFiles = 8;

    public string? CurrentProjectRoot { get; private set; }

    internal async Task<string?> ChooseOpenRootAsync(Window owner)
    {
        ArgumentNullException.ThrowIfNull(owner);

        var result = await owner.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Open Elvoro Project",
            AllowMultiple = false,
            SuggestedStartLocation = await ResolveSuggestedStartLocationAsync(owner.StorageProvider),
        });

        if (result.Count == 0)
            return null;

        // An item with no local filesystem path counts as no choice.
        var localPath = result[0].TryGetLocalPath();
        return string.IsNullOrWhiteSpace(localPath)
            ? null
            : Path.GetFullPath(localPath);
    }

    internal async Task<string?> ChooseManuscriptDocumentAsync(
        Window owner,
        string pickerTitle,
        ManuscriptImportFormat? importFormat = null)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentException.ThrowIfNullOrWhiteSpace(pickerTitle);

        var result = await owner.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = pickerTitle,
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                ResolveManuscriptFileType(importFormat),
            },
            SuggestedStartLocation = await ResolveSuggestedStartLocationAsync(owner.StorageProvider),
        });

        if (result.Count == 0)
            return null;

        var localPath = result[0].TryGetLocalPath();
        return string.IsNullOrWhiteSpace(localPath)
            ? null
            : Path.GetFullPath(localPath);
    }

    /// <summary>
    /// A null or unlisted format falls back to the combined manuscript filter.
    /// </summary>
    private static FilePickerFileType ResolveManuscriptFileType(
        ManuscriptImportFormat? importFormat) => importFormat switch
        {
            ManuscriptImportFormat.Word => PickerFileTypes.WordDocuments,
            ManuscriptImportFormat.Markdown => PickerFileTypes.MarkdownDocuments,
            _ => PickerFileTypes.ManuscriptDocuments,
        };

    internal async Task<string?> ChooseScrivenerProjectAsync(
        Window owner,
        string pickerTitle)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentException.ThrowIfNullOrWhiteSpace(pickerTitle);

        var result = await owner.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = pickerTitle,
            AllowMultiple = false,
            SuggestedStartLocation = await ResolveSuggestedStartLocationAsync(owner.StorageProvider),
        });

        if (result.Count == 0)
            return null;

        var localPath = result[0].TryGetLocalPath();
        return string.IsNullOrWhiteSpace(localPath)
            ? null
            : Path.GetFullPath(localPath);
    }

    internal async Task<string?> ChooseSaveAsRootAsync(
        Window owner,
        string? suggestedName = null)
    {
        ArgumentNullException.ThrowIfNull(owner);

        var parentResult = await owner.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Choose Project Location",
            AllowMultiple = false,
            SuggestedStartLocation = await ResolveSuggestedStartLocationAsync(owner.StorageProvider),
        });

        if (parentResult.Count == 0)
            return null;

        var parent = parentResult[0].TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(parent))
            return null;

        // The name field starts with the caller's suggestion, else the last folder of the current
        // root with trailing separators trimmed (for example /home/u/Novel/ gives Novel), else
        // empty.
        var name = await MessageDialog.PromptAsync(
            owner,
            title: "Save Project As",
            body: $"The project will be created as a folder inside {parent}.",
            watermark: "Project name",
            initialText: suggestedName
                ?? Path.GetFileName(
                    CurrentProjectRoot?.TrimEnd(
                        '/',
                        Path.DirectorySeparatorChar))
                ?? string.Empty,
            primaryText: "Save");

        // Returns parent/name only if the name is valid and nothing exists there yet. Otherwise it
        // shows an error and returns null.
        return await ValidateAbsentChildAsync(owner, parent, name);
    }

    internal async Task<string?> ChooseViewerArtifactDestinationAsync(
        Window owner,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(owner);
        // Cancellation is checked before and after each dialog, but an open dialog is not
        // interrupted.
        cancellationToken.ThrowIfCancellationRequested();

        var result = await owner.StorageProvider.OpenFolderPickerAsync(
            new FolderPickerOpenOptions
            {
                Title = "Choose Viewer Export Location",
                AllowMultiple = false,
                SuggestedStartLocation =
                    await ResolveSuggestedStartLocationAsync(
                        owner.StorageProvider),
            });

        cancellationToken.ThrowIfCancellationRequested();

        if (result.Count == 0)
            return null;

        var parent = result[0].TryGetLocalPath();

        if (string.IsNullOrWhiteSpace(parent))
            return null;

        var projectName = Path.GetFileName(
            CurrentProjectRoot?.TrimEnd(
                '/',
                Path.DirectorySeparatorChar));

        // Example: current root /home/u/Novel suggests Novel.thrv. With no project open, the
        // suggestion is project.thrv.
        var suggestedName = string.IsNullOrWhiteSpace(projectName)
            ? "project.thrv"
            : projectName + ".thrv";

        var entered = await MessageDialog.PromptAsync(
            owner,
            title: "Export Viewer",
            body:
                "The generated artifact is read-only and can be opened by the Elvoro Web Viewer.",
            watermark: "Viewer filename",
            initialText: suggestedName,
            primaryText: "Export");

        cancellationToken.ThrowIfCancellationRequested();

        if (string.IsNullOrWhiteSpace(entered))
            return null;

        // The extension check ignores case, so draft becomes draft.thrv and DRAFT.THRV is kept as
        // typed.
        if (!entered.EndsWith(".thrv", StringComparison.OrdinalIgnoreCase))
            entered += ".thrv";

        // Rejects reserved filename characters and any text with a directory part.
        // Path.GetFileName must return the whole entry, so sub/a.thrv fails.
        var invalidName =
            entered.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
            !string.Equals(
                Path.GetFileName(entered),
                entered,
                StringComparison.Ordinal) ||
            entered is "." or "..";

        if (invalidName)
        {
            await MessageDialog.NoticeAsync(
                owner,
                "Invalid Viewer Filename",
                "Choose a filename without reserved characters.",
                MessageTone.Warning);
            return null;
        }

        var destination = Path.GetFullPath(
            Path.Combine(parent, entered));

        // A path is returned only when neither a file nor a folder exists there, so an existing
        // target is refused and never replaced.
        if (!File.Exists(destination) && !Directory.Exists(destination))
            return destination;

        await MessageDialog.NoticeAsync(
            owner,
            "Viewer Destination Exists",
            "Choose a new filename. Viewer exports never replace an existing file.",
            MessageTone.Warning);

        return null;
    }

    internal async Task<string?> ChooseRecoveryDestinationRootAsync(
        Window owner,
        string failedSourceRoot,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentException.ThrowIfNullOrWhiteSpace(failedSourceRoot);
        cancellationToken.ThrowIfCancellationRequested();

        // This picker opens near the failed project's parent instead of the current project's.
        var result = await owner.StorageProvider.OpenFolderPickerAsync(
            new FolderPickerOpenOptions
            {
                Title = "Choose Recovery Location",
                AllowMultiple = false,
                SuggestedStartLocation =
                    await ResolveSuggestedStartLocationAsync(
                        owner.StorageProvider,
                        failedSourceRoot),
            });

        if (result.Count == 0)
            return null;

        var parent = result[0].TryGetLocalPath();

        if (string.IsNullOrWhiteSpace(parent))
            return null;

        // Example: /data/Novel/ suggests Novel Recovered. If the last segment is empty, the
        // suggestion is Recovered Project.
        var failedName = Path.GetFileName(
            Path.TrimEndingDirectorySeparator(failedSourceRoot));

        var suggestedName = string.IsNullOrWhiteSpace(failedName)
            ? "Recovered Project"
            : failedName + " Recovered";

        var entered = await MessageDialog.PromptAsync(
            owner,
            title: "Restore Project Copy",
            body:
                "The verified recovery will be restored into a new folder.",
            watermark: "Recovered project name",
            initialText: suggestedName,
            primaryText: "Restore");

        cancellationToken.ThrowIfCancellationRequested();

        return await ValidateAbsentChildAsync(owner, parent, entered);
    }

    /// <summary>
    /// Moves path to the front of existing in its full canonical form, first removing entries equal
    /// to it regardless of case. Example: with eight entries, pushing one of them again keeps
    /// eight; pushing a new path makes nine and the last one is removed.
    /// </summary>
    public static void PushRecentPath(
        List<string> existing,
        string path)
    {
        ArgumentNullException.ThrowIfNull(existing);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        var canonicalPath = Path.GetFullPath(path);

        existing.RemoveAll(entry =>
            string.Equals(
                entry,
                canonicalPath,
                StringComparison.OrdinalIgnoreCase));

        existing.Insert(0, canonicalPath);

        while (existing.Count > MaxRecentFiles)
            existing.RemoveAt(existing.Count - 1);
    }

    /// <summary>
    /// Stages a change that clears the current project root.
    /// </summary>
    internal IProjectPathInstallation StageRootlessActivation() =>
        StageSqliteActivation(projectRoot: null);

    internal IProjectPathInstallation StageSqliteActivation(
        string? projectRoot) =>
        new ProjectPathInstallation(this, projectRoot);

    /// <summary>
    /// Pairs a root change with an ownership transfer between two SQLite store contexts, so the two
    /// apply and roll back together.
    /// </summary>
    internal IProjectPathInstallation StageSqliteReloadActivation(
        ProjectSqliteStoreContext source,
        ProjectSqliteStoreContext target,
        string? projectRoot)
    {
        return new SqliteReloadPathInstallation(
            StageSqliteActivation(projectRoot),
            source,
            target);
    }

    /// <summary>
    /// Captures the current root when constructed, so it must be created before the change it is
    /// meant to undo.
    /// </summary>
    private sealed class ProjectPathInstallation : IProjectPathInstallation
    {
        private readonly ProjectPathService _owner;
        private readonly string? _projectRoot;
        private readonly string? _outgoingRoot;
        private bool _completed;

        public ProjectPathInstallation(
            ProjectPathService owner,
            string? projectRoot)
        {
            _owner = owner;
            _projectRoot = projectRoot;
            _outgoingRoot = owner.CurrentProjectRoot;
        }

        public void Apply() => _owner.CurrentProjectRoot = _projectRoot;

        /// <summary>
        /// Marks the change permanent; any later Rollback does nothing.
        /// </summary>
        public void Commit() => _completed = true;

        /// <summary>
        /// Restores the root captured at construction. Only the first call before Commit has any
        /// effect.
        /// </summary>
        public void Rollback()
        {
            if (_completed)
                return;

            _owner.CurrentProjectRoot = _outgoingRoot;
            _completed = true;
        }

        public void Dispose()
        {
        }
    }

    private sealed class SqliteReloadPathInstallation : IProjectPathInstallation
    {
        private readonly IProjectPathInstallation _pathInstallation;
        private readonly ProjectSqliteStoreContext _source;
        private readonly ProjectSqliteStoreContext _target;
        private bool _ownershipTransferred;
        private bool _completed;

        public SqliteReloadPathInstallation(
            IProjectPathInstallation pathInstallation,
            ProjectSqliteStoreContext source,
            ProjectSqliteStoreContext target)
        {
            _pathInstallation = pathInstallation;
            _source = source;
            _target = target;
        }

        /// <summary>
        /// The root changes first. If the ownership transfer throws, the root is rolled back and
        /// the exception rethrown, leaving _ownershipTransferred false.
        /// </summary>
        public void Apply()
        {
            _pathInstallation.Apply();

            try
            {
                _source.TransferOwnershipTo(_target);
                _ownershipTransferred = true;
            }
            catch
            {
                _pathInstallation.Rollback();
                throw;
            }
        }

        public void Commit()
        {
            if (_completed)
                return;

            _pathInstallation.Commit();
            _completed = true;
        }

        /// <summary>
        /// Undoes the steps in reverse order of Apply: ownership goes back to the source only if it
        /// actually moved, then the root is restored.
        /// </summary>
        public void Rollback()
        {
            if (_completed)
                return;

            if (_ownershipTransferred)
            {
                _target.TransferOwnershipTo(_source);
                _ownershipTransferred = false;
            }

            _pathInstallation.Rollback();
            _completed = true;
        }

        /// <summary>
        /// Disposes only the inner installation; the store contexts are not disposed here.
        /// </summary>
        public void Dispose()
        {
            _pathInstallation.Dispose();
        }
    }

    /// <summary>
    /// Returns the full path of parent/name only when the name is not blank, has no invalid
    /// filename characters, is not . or .., and nothing exists there. An invalid or taken name
    /// shows a danger notice and returns null; a blank name returns null with no notice.
    /// </summary>
    private static async Task<string?> ValidateAbsentChildAsync(
        TopLevel owner,
        string parent,
        string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return null;

        var invalidName = name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                          name is "." or "..";

        if (invalidName)
        {
            await ShowErrorAsync(
                owner,
                "The project name contains invalid filename characters.");

            return null;
        }

        var full = Path.GetFullPath(Path.Combine(parent, name));

        if (!Directory.Exists(full) &&
            !File.Exists(full))
        {
            return full;
        }

        await ShowErrorAsync(
            owner,
            "Choose a name that does not already exist.");

        return null;
    }

    private static Task ShowErrorAsync(TopLevel owner, string message) =>
        MessageDialog.NoticeAsync(
            owner,
            "Error",
            message,
            MessageTone.Danger);

    /// <summary>
    /// Example: root /home/u/Novel/ is trimmed to /home/u/Novel, giving /home/u. A root with no
    /// parent, or no root at all, falls back to the documents folder. If building the Uri or the
    /// folder lookup fails, it returns null.
    /// </summary>
    private async Task<IStorageFolder?> ResolveSuggestedStartLocationAsync(
        IStorageProvider storage,
        string? preferredRoot = null)
    {
        var root = preferredRoot ?? CurrentProjectRoot;
        var preferredParent = string.IsNullOrWhiteSpace(root)
            ? null
            : Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(root));

        if (string.IsNullOrWhiteSpace(preferredParent))
        {
            preferredParent = Environment.GetFolderPath(
                Environment.SpecialFolder.MyDocuments);
        }

        if (string.IsNullOrWhiteSpace(preferredParent))
            return null;

        try
        {
            return await storage.TryGetFolderFromPathAsync(new Uri(preferredParent));
        }
        catch
        {
            return null;
        }
    }
}
