using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Settings;
using Elvoro.AvaloniaUI.Composition;
using Elvoro.AvaloniaUI.Shell.Files;
using Elvoro.Commands.AppDomain.Recycle.Library;
using Elvoro.Persistence.Assets;
using Elvoro.Persistence.ReadableExport;
using Elvoro.Persistence.Sqlite.Backups;

namespace Elvoro.Persistence.Sqlite;

/// <summary>
/// The shell's single door to the SQLite project stores: opens, saves, reloads and copies
/// project stores for the lifecycle, publishes image asset files into a store before its commit,
/// keeps the per-user unfiled stores of projects that have no folder yet, and serialises backups
/// with saves (<see cref="SqliteProjectBackupCoordinator"/>). Every save of one store runs under
/// that store's persistence gate. Failures of optional cleanup are reported through
/// <see cref="CleanupFailed"/> rather than thrown.
/// </summary>
internal sealed class SqliteProjectStoreCoordinator
{
    private readonly UnfiledStoreLocator _locator;
    private readonly SqliteProjectBackupCoordinator _backups;
    private readonly object _sweepGate = new();
    private bool _intakeSweepDone;

    internal SqliteProjectStoreCoordinator(
        UnfiledStoreLocator locator,
        SqliteProjectBackupService? backupService,
        SqliteBackupCatalog? backupCatalog)
    {
        _locator = locator ?? throw new ArgumentNullException(nameof(locator));
        _backups = new SqliteProjectBackupCoordinator(
            backupService,
            backupCatalog,
            clock: null,
            afterRestorePublished: null,
            // The restore ends on a pool thread; the copy is opened on the UI thread, as every open is,
            // so its mutation events belong to the thread that builds and uses its scope.
            openRestoredProject: root => Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(
                () => OpenAsync(root, isRootless: false)));
        _backups.BackupFailed += failureCategory => BackupFailed?.Invoke(failureCategory);
        _backups.BackupSucceeded += completedUtc => BackupSucceeded?.Invoke(completedUtc);
    }

    /// <summary>An optional cleanup step (asset intake, abandoned destination) failed.</summary>
    internal event Action<Exception>? CleanupFailed;

    /// <summary>A backup failed; carries the failure's type name only.</summary>
    internal event Action<string>? BackupFailed;

    /// <summary>A backup completed at the given time.</summary>
    internal event Action<DateTimeOffset>? BackupSucceeded;

    /// <summary>
    /// The purge of items marked for deferred destruction could not be applied to a closing save;
    /// carries the failure's type name. The save then keeps the marked items.
    /// </summary>
    internal event Action<string>? DeferredPurgeRefused;

    // ---------- contexts and opening ----------

    /// <summary>A new project's store context: located in the unfiled folder, nothing on disk yet.</summary>
    internal ProjectSqliteStoreContext CreateRootless(ProjectManager project)
    {
        ArgumentNullException.ThrowIfNull(project);
        return ProjectSqliteStoreContext.CreateRootless(project.Id, _locator);
    }

    /// <summary>
    /// Opens the store at <paramref name="rootPath"/>: takes the writer lease, strictly loads the
    /// project and admits a writable session over exactly what was loaded.
    /// </summary>
    internal async Task<SqliteProjectCandidate> OpenAsync(
        string rootPath,
        bool isRootless,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootPath);
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(rootPath));
        var databasePath = Path.Combine(root, SqliteStoreConstants.DatabaseFileName);
        if (!File.Exists(databasePath))
            throw new FileNotFoundException("The folder holds no Elvoro project.", databasePath);

        ProjectRootLease? lease = null;
        ProjectStoreSession? session = null;
        MutationEvents? mutationEvents = null;
        try
        {
            lease = await ProjectRootLease.AcquireAsync(root, cancellationToken).ConfigureAwait(false);
            // Staging files left by an interrupted save are discarded only under the lease, so no
            // other writer can be using them.
            SqliteProjectWriter.DiscardStaleStagingArtifacts(databasePath);
            mutationEvents = new MutationEvents();
            var loaded = SqliteProjectLoader.Load(databasePath, root, mutationEvents, cancellationToken);
            session = ProjectStoreSession.OpenExisting(
                databasePath,
                loaded.Admission,
                loaded.Project.MutationEvents.MutationGeneration);
            var context = ProjectSqliteStoreContext.Opened(
                root,
                lease,
                session,
                isRootless ? _locator : null,
                loaded.AssetFiles);
            return new SqliteProjectCandidate(loaded.Project, context, isRootless);
        }
        catch
        {
            session?.Dispose();
            lease?.Dispose();
            mutationEvents?.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Strictly reloads the active store behind <paramref name="context"/>. The returned candidate's
    /// context shares the live state and holds its persistence gate until ownership transfers to
    /// it or it is disposed.
    /// </summary>
    internal async Task<SqliteProjectCandidate> ReloadActiveAsync(
        ProjectSqliteStoreContext context,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        await context.PersistenceGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        var gateHandedOver = false;
        MutationEvents? mutationEvents = null;
        try
        {
            var session = context.Session
                ?? throw new InvalidOperationException("Only a materialized project store can be reloaded.");
            mutationEvents = new MutationEvents();
            var loaded = SqliteProjectLoader.Load(context.DatabasePath, context.RootPath, mutationEvents, cancellationToken);
            if (loaded.Metadata.Identity != session.Identity
                || loaded.AssetFiles.SaveGeneration != session.ExpectedSaveGeneration)
            {
                throw new SqliteStoreValidationException("The project store changed outside this session.");
            }

            var target = ProjectSqliteStoreContext.CreateReloadTarget(context, loaded.AssetFiles);
            gateHandedOver = true;
            return new SqliteProjectCandidate(loaded.Project, target, context.IsRootless, ownershipSource: context);
        }
        catch
        {
            mutationEvents?.Dispose();
            if (!gateHandedOver)
                context.PersistenceGate.Release();
            throw;
        }
    }

    // ---------- saving ----------

    /// <summary>
    /// Commits the live project into its store. A rootless store is created on its first save
    /// that carries a change (<paramref name="ownershipKnown"/>); before that there is nothing to
    /// write and the save reports success without touching the disk. Image files that do not yet
    /// live in the store are published into it first, and the asset paths follow them. A closing
    /// save (<paramref name="closeDurableCertification"/>) leaves out the recycle-bin items marked
    /// for deferred destruction.
    /// </summary>
    internal async Task<ProjectStoreSaveResult?> SaveAsync(
        ProjectSqliteStoreContext context,
        ProjectManager project,
        bool ownershipKnown,
        CancellationToken cancellationToken = default,
        bool closeDurableCertification = false)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(project);
        await context.PersistenceGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!context.IsMaterialized)
            {
                if (!ownershipKnown && context.IsRootless)
                {
                    return new ProjectStoreSaveResult(
                        ProjectStoreSaveOutcome.Success,
                        0,
                        0,
                        project.MutationEvents.MutationGeneration,
                        TechnicalFailure: null);
                }

                await context.EnsureMaterializedAsync(cancellationToken).ConfigureAwait(false);
            }

            return await SaveCoreAsync(context, project, keepPublishedPaths: true, closeDurableCertification, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            context.PersistenceGate.Release();
        }
    }

    /// <summary>Saves the live project, then extracts the readable export of exactly that commit.</summary>
    internal async Task<ReadableExportPreparation> SaveAndExtractReadableAsync(
        ProjectSqliteStoreContext context,
        ProjectManager project,
        DateTimeOffset createdUtc,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(project);
        await context.PersistenceGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!context.IsMaterialized)
                await context.EnsureMaterializedAsync(cancellationToken).ConfigureAwait(false);
            var result = await SaveCoreAsync(context, project, keepPublishedPaths: true, closeDurableCertification: false, cancellationToken)
                .ConfigureAwait(false);
            if (!result.IsSuccess)
                return new ReadableExportPreparation(result, null!);

            // The extraction reads the committed file on a detached graph, so the export reflects
            // the commit and nothing edited after it.
            using var detached = new MutationEvents();
            var package = ReadableExportExtractor.Extract(
                context.DatabasePath,
                context.RootPath,
                detached,
                createdUtc,
                cancellationToken);
            return new ReadableExportPreparation(result, package);
        }
        finally
        {
            context.PersistenceGate.Release();
        }
    }

    private async Task<ProjectStoreSaveResult> SaveCoreAsync(
        ProjectSqliteStoreContext context,
        ProjectManager project,
        bool keepPublishedPaths,
        bool closeDurableCertification,
        CancellationToken cancellationToken)
    {
        var session = context.Session
            ?? throw new InvalidOperationException("The project store has no session.");
        List<PendingDomainAsset> published = await PublishDomainAssetsAsync(project, context.RootPath, cancellationToken)
            .ConfigureAwait(false);
        var committed = false;
        try
        {
            ProjectRecordSnapshot snapshot;
            try
            {
                snapshot = new ProjectRecordCollector(context.RootPath)
                    .Collect(project, context.Identity.StoreInstanceId, context.VerifiedAssetFiles);
            }
            finally
            {
                // A copy into another store (Save As) keeps the live paths on the source; only the
                // committed destination references the published files.
                if (!keepPublishedPaths)
                    RestorePaths(published);
            }

            if (closeDurableCertification
                && project.LibraryRecycleBin.MarkedForDestructionIds is { Count: > 0 } marked)
            {
                snapshot = BuildPurgedSnapshot(context, snapshot, marked) ?? snapshot;
            }

            var verified = await SqliteProjectWriter.SaveVerifiedAsync(
                    session,
                    snapshot,
                    context.RootPath,
                    cancellationToken)
                .ConfigureAwait(false);
            if (verified.SaveResult.IsSuccess && verified.VerifiedAssets is { } assets)
                context.RecordVerifiedAssets(assets);
            committed = verified.SaveResult.IsSuccess;
            return verified.SaveResult;
        }
        finally
        {
            if (committed)
            {
                foreach (var pending in published)
                    pending.Publication.ConfirmCommitted();
                if (keepPublishedPaths)
                    RetireIntakeCopies(published.Select(pending => (pending.Asset, pending.OldPath)));
            }
            else
            {
                if (keepPublishedPaths)
                    RestorePaths(published);
                foreach (var pending in published)
                    pending.Publication.Abandon();
            }
        }
    }

    /// <summary>
    /// Copies every available image file that does not sit at its canonical place in
    /// <paramref name="root"/> into the store's asset folder and points the asset at the copy.
    /// </summary>
    private static async Task<List<PendingDomainAsset>> PublishDomainAssetsAsync(
        ProjectManager project,
        string root,
        CancellationToken cancellationToken)
    {
        var published = new List<PendingDomainAsset>();
        AssetFileStore? store = null;
        try
        {
            foreach (ImageAsset asset in ImageAssetGraphCollector.CollectAll(project))
            {
                if (!asset.IsAvailable || string.IsNullOrEmpty(asset.LocalPath) || !File.Exists(asset.LocalPath)
                    || IsCanonicalUnder(root, asset))
                {
                    continue;
                }

                store ??= new AssetFileStore(root);
                PendingAssetPublication publication;
                await using (var source = File.OpenRead(asset.LocalPath))
                {
                    publication = await store.StageAndPublishAsync(
                            source,
                            asset.Id,
                            Path.GetFileName(asset.LocalPath),
                            cancellationToken)
                        .ConfigureAwait(false);
                }

                var oldPath = asset.LocalPath;
                asset.LocalPath = Path.Combine(root, publication.Reference.RelativePath.Replace('/', Path.DirectorySeparatorChar));
                published.Add(new PendingDomainAsset(asset, oldPath, publication));
            }

            return published;
        }
        catch
        {
            RestorePaths(published);
            foreach (var pending in published)
                pending.Publication.Abandon();
            throw;
        }
    }

    private static bool IsCanonicalUnder(string root, ImageAsset asset)
    {
        var relative = Path.GetRelativePath(root, Path.GetFullPath(asset.LocalPath)).Replace('\\', '/');
        return AssetFileReference.IsCanonicalRelativePath(asset.Id, relative);
    }

    private static void RestorePaths(IReadOnlyList<PendingDomainAsset> published)
    {
        for (var index = published.Count - 1; index >= 0; index--)
            published[index].Asset.LocalPath = published[index].OldPath;
    }

    /// <summary>Deletes the intake copies a commit has made redundant.</summary>
    private void RetireIntakeCopies(IEnumerable<(ImageAsset Asset, string OldPath)> moved)
    {
        try
        {
            var intake = new AssetIntakeStore();
            foreach (var (asset, oldPath) in moved)
            {
                if (intake.IsOwnedPath(asset.Id, oldPath))
                    intake.TryRetire(asset.Id, oldPath);
            }
        }
        catch (Exception exception)
        {
            ReportCleanupFailure(exception);
        }
    }

    /// <summary>
    /// The closing save's snapshot without the items marked for deferred destruction. The live
    /// graph is left alone: the snapshot is written into a scratch store, loaded back as a
    /// detached clone, purged there and collected again under the live revision. Null when the
    /// purge cannot be applied; <see cref="DeferredPurgeRefused"/> then names the failure.
    /// </summary>
    private ProjectRecordSnapshot? BuildPurgedSnapshot(
        ProjectSqliteStoreContext context,
        ProjectRecordSnapshot live,
        IReadOnlyCollection<Guid> marked)
    {
        var scratchRoot = Path.Combine(Path.GetTempPath(), "elvoro-purge-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(scratchRoot);
            var scratchDatabase = Path.Combine(scratchRoot, SqliteStoreConstants.DatabaseFileName);
            using (var scratch = ProjectStoreSession.CreateNew(scratchDatabase, live.Identity))
            {
                var written = SqliteProjectWriter.SaveAsync(scratch, live).GetAwaiter().GetResult();
                if (!written.IsSuccess)
                    throw new InvalidOperationException(written.TechnicalFailure ?? "The purge clone could not be written.");
            }

            using var detached = new MutationEvents();
            var clone = SqliteProjectLoader.Load(scratchDatabase, context.RootPath, detached).Project;
            clone.LibraryRecycleBin.MarkForDestruction(marked);
            var purge = PendingRecycleDestruction.Build(clone);
            if (purge is not null)
            {
                var outcome = purge.Execute();
                if (!outcome.Success)
                    throw outcome.Error?.Exception ?? new InvalidOperationException("The purge of marked items failed.");
            }

            var purged = new ProjectRecordCollector(context.RootPath)
                .Collect(clone, live.Identity.StoreInstanceId, context.VerifiedAssetFiles);
            return new ProjectRecordSnapshot(
                live.Identity,
                live.ProjectFormatVersion,
                live.PlannedMutationRevision,
                purged.ContentRootHash.AsSpan(),
                purged.Records);
        }
        catch (Exception exception)
        {
            try
            {
                DeferredPurgeRefused?.Invoke(exception.GetType().Name);
            }
            catch
            {
            }

            return null;
        }
        finally
        {
            try
            {
                if (Directory.Exists(scratchRoot))
                    Directory.Delete(scratchRoot, recursive: true);
            }
            catch (Exception exception)
            {
                ReportCleanupFailure(exception);
            }
        }
    }

    /// <summary>
    /// Writes a raw copy of the live project beside the logs when the normal save could not land.
    /// Synchronous and bounded by <paramref name="timeout"/>, for crash handling. The copy has no
    /// image files; it is a salvage of the text and structure. Returns the copy's folder.
    /// </summary>
    internal string WriteEmergencyRecoveryCopy(
        ProjectSqliteStoreContext context,
        ProjectManager project,
        string recoveryDirectory,
        TimeSpan timeout)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(project);
        ArgumentException.ThrowIfNullOrWhiteSpace(recoveryDirectory);

        var identity = new ProjectStoreIdentity(project.Id, StoreInstanceId.New());
        var copyRoot = Path.Combine(
            recoveryDirectory,
            $"recovery-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{identity.StoreInstanceId.Value:N}");
        Directory.CreateDirectory(copyRoot);
        var snapshot = new ProjectRecordCollector(context.RootPath)
            .Collect(project, identity.StoreInstanceId, context.VerifiedAssetFiles);
        using var session = ProjectStoreSession.CreateNew(Path.Combine(copyRoot, SqliteStoreConstants.DatabaseFileName), identity);
        using var deadline = new CancellationTokenSource(timeout);
        var write = SqliteProjectWriter.SaveAsync(session, snapshot, deadline.Token);
        if (!write.Wait(timeout))
            throw new TimeoutException("The emergency recovery copy did not finish in time.");
        var result = write.GetAwaiter().GetResult();
        if (!result.IsSuccess)
            throw new IOException(result.TechnicalFailure ?? "The emergency recovery copy did not commit.");
        return copyRoot;
    }

    // ---------- Save As ----------

    /// <summary>
    /// Creates the Save As destination store at <paramref name="destinationRoot"/> (a folder that
    /// holds no project yet) under its own writer lease and a new store identity, and commits the
    /// live project into it, copying its image files. The live project keeps pointing at the
    /// source until <see cref="StageVerifiedAssetPathRebind"/> is applied.
    /// </summary>
    internal async Task<SqliteProjectCandidate> CreateSaveAsCandidateAsync(
        ProjectSqliteStoreContext sourceContext,
        ProjectManager project,
        string destinationRoot,
        bool loadLibraryDocuments,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(sourceContext);
        ArgumentNullException.ThrowIfNull(project);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationRoot);

        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(destinationRoot));
        var databasePath = Path.Combine(root, SqliteStoreConstants.DatabaseFileName);
        if (File.Exists(databasePath))
            throw new IOException("The chosen folder already holds an Elvoro project.");
        Directory.CreateDirectory(root);

        ProjectRootLease? lease = null;
        ProjectStoreSession? session = null;
        ProjectSqliteStoreContext? context = null;
        MutationEvents? mutationEvents = null;
        try
        {
            lease = await ProjectRootLease.AcquireAsync(root, cancellationToken).ConfigureAwait(false);
            session = ProjectStoreSession.CreateNew(databasePath, new ProjectStoreIdentity(project.Id, StoreInstanceId.New()));
            context = ProjectSqliteStoreContext.Opened(root, lease, session);
            lease = null;
            session = null;

            var result = await SaveCoreAsync(context, project, keepPublishedPaths: false, closeDurableCertification: false, cancellationToken)
                .ConfigureAwait(false);
            if (!result.IsSuccess)
                throw new IOException(result.TechnicalFailure ?? "The Save As copy did not commit.");

            mutationEvents = new MutationEvents();
            // The strict load proves the destination reads back; a quarantined source skips it and
            // hands over an empty graph, since only the destination context is used.
            ProjectManager candidateProject = loadLibraryDocuments
                ? SqliteProjectLoader.Load(databasePath, root, mutationEvents, cancellationToken).Project
                : new ProjectManager(mutationEvents);
            return new SqliteProjectCandidate(candidateProject, context, isRootless: false);
        }
        catch
        {
            mutationEvents?.Dispose();
            if (context is not null)
                AbandonOwnedSaveAsDestination(context);
            session?.Dispose();
            lease?.Dispose();
            throw;
        }
    }

    /// <summary>Commits the live project into the Save As destination again, after later edits.</summary>
    internal async Task<ProjectStoreSaveResult?> RefreshSaveAsSnapshotAsync(
        ProjectSqliteStoreContext destinationContext,
        ProjectManager project,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(destinationContext);
        ArgumentNullException.ThrowIfNull(project);
        await destinationContext.PersistenceGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await SaveCoreAsync(destinationContext, project, keepPublishedPaths: false, closeDurableCertification: false, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            destinationContext.PersistenceGate.Release();
        }
    }

    /// <summary>
    /// Stages the move of every image asset the destination committed onto the destination's copy
    /// of its file. Nothing changes until the rebind is applied; intake copies are retired once it
    /// commits.
    /// </summary>
    internal VerifiedAssetPathRebind StageVerifiedAssetPathRebind(
        ProjectManager project,
        ProjectSqliteStoreContext destinationContext)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(destinationContext);
        var references = destinationContext.VerifiedAssetFiles?.References.ToDictionary(reference => reference.AssetId)
            ?? [];
        var changes = new List<VerifiedAssetPathRebind.PathChange>();
        foreach (ImageAsset asset in ImageAssetGraphCollector.CollectAll(project))
        {
            if (!references.TryGetValue(asset.Id, out var reference))
                continue;
            var newPath = Path.Combine(destinationContext.RootPath, reference.RelativePath.Replace('/', Path.DirectorySeparatorChar));
            if (!string.Equals(asset.LocalPath, newPath, StringComparison.Ordinal))
                changes.Add(new VerifiedAssetPathRebind.PathChange(asset, asset.LocalPath, newPath));
        }

        return new VerifiedAssetPathRebind(
            project.MutationEvents,
            changes,
            change => RetireIntakeCopies([(change.Asset, change.OldPath)]));
    }

    /// <summary>
    /// Releases and deletes a Save As destination that was never installed: the store file, its
    /// asset folder and lease folder, and the folder itself when nothing else is left in it.
    /// </summary>
    internal void AbandonOwnedSaveAsDestination(ProjectSqliteStoreContext destinationContext)
    {
        ArgumentNullException.ThrowIfNull(destinationContext);
        var root = destinationContext.RootPath;
        try
        {
            destinationContext.Dispose();
        }
        catch (Exception exception)
        {
            ReportCleanupFailure(exception);
        }

        try
        {
            var databasePath = Path.Combine(root, SqliteStoreConstants.DatabaseFileName);
            foreach (var path in new[] { databasePath, databasePath + "-wal", databasePath + "-shm", databasePath + "-journal" })
            {
                if (File.Exists(path))
                    File.Delete(path);
            }

            SqliteProjectWriter.DiscardStaleStagingArtifacts(databasePath);
            var assets = Path.Combine(root, SqliteStoreConstants.AssetsDirectoryName);
            if (Directory.Exists(assets))
                Directory.Delete(assets, recursive: true);
            foreach (var control in Directory.EnumerateDirectories(root).Where(IsHiddenControlDirectory).ToList())
                Directory.Delete(control, recursive: true);
            if (Directory.Exists(root) && !Directory.EnumerateFileSystemEntries(root).Any())
                Directory.Delete(root);
        }
        catch (Exception exception)
        {
            ReportCleanupFailure(exception);
        }
    }

    private static bool IsHiddenControlDirectory(string directory) =>
        Path.GetFileName(directory).StartsWith('.');

    /// <summary>
    /// Deletes the unfiled store a Save As has just moved away from (the source context is already
    /// disposed). A filed source is left alone.
    /// </summary>
    internal RootlessSourceRetirement RetireInstalledRootlessSource(ProjectSqliteStoreContext sourceContext)
    {
        ArgumentNullException.ThrowIfNull(sourceContext);
        var storeInstanceId = sourceContext.Identity.StoreInstanceId;
        if (!sourceContext.IsRootless || !_locator.IsUnfiledStorePath(sourceContext.RootPath))
            return new RootlessSourceRetirement(storeInstanceId, UnfiledStoreRetirementOutcome.FailedUnchanged);
        return new RootlessSourceRetirement(storeInstanceId, _locator.Retire(storeInstanceId));
    }

    // ---------- unfiled stores ----------

    /// <summary>The unfiled stores on disk, each with its title and when it was last written.</summary>
    internal IReadOnlyList<RootlessStoreListing> EnumerateRootlessStores()
    {
        var listings = new List<RootlessStoreListing>();
        foreach (UnfiledStoreLayout layout in _locator.EnumerateExisting())
        {
            var lastEdited = new DateTimeOffset(File.GetLastWriteTimeUtc(layout.DatabasePath), TimeSpan.Zero);
            listings.Add(new RootlessStoreListing(
                layout,
                lastEdited,
                RootlessStoreClassification.Unfiled,
                ReadTitle(layout)));
        }

        return listings;
    }

    /// <summary>The store's active book name, or empty when the store cannot be read.</summary>
    private static string ReadTitle(UnfiledStoreLayout layout)
    {
        try
        {
            using var detached = new MutationEvents();
            return SqliteProjectLoader.Load(layout.DatabasePath, layout.RootPath, detached).Project.ActiveWorkspace.Name;
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    internal bool IsUnfiledStorePath(string candidateRoot) => _locator.IsUnfiledStorePath(candidateRoot);

    /// <summary>Deletes one unfiled store, once no other writer holds it.</summary>
    internal async Task<UnfiledStoreRetirementOutcome> RetireRootlessStoreAsync(
        StoreInstanceId storeInstanceId,
        CancellationToken cancellationToken = default)
    {
        var layout = _locator.Locate(storeInstanceId);
        if (!Directory.Exists(layout.RootPath))
            return UnfiledStoreRetirementOutcome.AlreadyAbsent;

        using var lease = await ProjectRootLease.AcquireForRetirementAsync(layout.RootPath, cancellationToken)
            .ConfigureAwait(false);
        return _locator.Retire(storeInstanceId);
    }

    /// <summary>
    /// Deletes stale intake copies no live image asset uses, once per opened project: a null
    /// project (the project closed) re-arms the sweep for the next one.
    /// </summary>
    internal void SweepAssetIntakeOrphans(ProjectManager? project)
    {
        lock (_sweepGate)
        {
            if (project is null)
            {
                _intakeSweepDone = false;
                return;
            }

            if (_intakeSweepDone)
                return;
            _intakeSweepDone = true;
        }

        try
        {
            new AssetIntakeStore().SweepOrphans(ImageAssetGraphCollector.CollectAll(project));
        }
        catch (Exception exception)
        {
            ReportCleanupFailure(exception);
        }
    }

    // ---------- backups ----------

    internal Task<bool> TryCreatePeriodicBackupAsync(
        ProjectSqliteStoreContext context,
        long requiredMutationGeneration,
        CancellationToken cancellationToken = default) =>
        _backups.TryCreatePeriodicBackupAsync(context, requiredMutationGeneration, cancellationToken);

    internal Task<bool> TryCreateCloseBackupAsync(
        ProjectSqliteStoreContext context,
        TimeSpan freshnessInterval,
        CancellationToken cancellationToken = default) =>
        _backups.TryCreateCloseBackupAsync(context, freshnessInterval, cancellationToken);

    internal Task<SqliteBackupCandidate?> FindNewestVerifiedBackupForSourceAsync(
        string sourceRoot,
        CancellationToken cancellationToken = default) =>
        _backups.FindNewestVerifiedBackupForSourceAsync(sourceRoot, cancellationToken);

    internal Task<SqliteProjectCandidate> RestoreBackupAsCopyAsync(
        SqliteBackupCandidate backup,
        string destinationRoot,
        CancellationToken cancellationToken = default) =>
        _backups.RestoreBackupAsCopyAsync(backup, destinationRoot, cancellationToken);

    private void ReportCleanupFailure(Exception exception)
    {
        try
        {
            CleanupFailed?.Invoke(exception);
        }
        catch
        {
        }
    }
}

/// <summary>What retiring a Save As's unfiled source did.</summary>
internal sealed record RootlessSourceRetirement(StoreInstanceId StoreInstanceId, UnfiledStoreRetirementOutcome Outcome);
