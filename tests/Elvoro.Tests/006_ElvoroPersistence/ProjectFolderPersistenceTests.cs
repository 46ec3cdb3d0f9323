/*
 * xUnit tests for the SQLite project store and its outputs: save and reload, backup, restore after
 * damage, rejection of a tampered backup, viewer artifact round trips, and HTML export. Most tests
 * follow one path: create a starter project, pair its id with a new store instance id, open a
 * ProjectStoreSession, collect a record snapshot, and write it with SaveVerifiedAsync.
 * SaveNewProjectAsync packages that path. Each test works under its own temporary folder, which is
 * removed on Dispose.
 */
using Elvoro.AppDomain.Library.Background;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Settings;
using Elvoro.Persistence.ReadableExport;
using Elvoro.Persistence.Sqlite;
using Elvoro.Persistence.Sqlite.Backups;
using Elvoro.Persistence.ViewerArtifact;
using Elvoro.Viewer.Contracts;
using Xunit;

namespace Elvoro.Tests.Persistence;

public sealed class ProjectFolderPersistenceTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets a fresh folder and paths such
    /// as "Story" cannot collide between tests.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("elvoro-006-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public async Task ASavedProjectOpensAgainAsTheSameModel()
    {
        string projectRoot = Path.Combine(_root, "Story");
        (ProjectManager project, ProjectStoreIdentity identity, ProjectRecordSnapshot saved) = await SaveNewProjectAsync(projectRoot);

        using var reopenedEvents = new MutationEvents();
        // Loading takes the database file path, the project root and a fresh MutationEvents for
        // the reopened model.
        SqliteProjectLoadResult loaded = SqliteProjectLoader.Load(
            Path.Combine(projectRoot, SqliteStoreConstants.DatabaseFileName), projectRoot, reopenedEvents);

        Assert.Equal(identity, loaded.Metadata.Identity);
        // A single save leaves the store at generation 1.
        Assert.Equal(1, loaded.Metadata.SaveGeneration);
        Assert.Equal(
            project.WorkspaceManager.GetAllScenes().Select(scene => scene.Scene.Data.Title),
            loaded.Project.WorkspaceManager.GetAllScenes().Select(scene => scene.Scene.Data.Title));
        // Every stored record collected back from the reopened model is byte-identical.
        ProjectRecordSnapshot reopened = new ProjectRecordCollector(projectRoot).Collect(loaded.Project, identity.StoreInstanceId, loaded.AssetFiles);
        Assert.Equal(saved.ContentRootHash.ToArray(), reopened.ContentRootHash.ToArray());
    }

    [Fact]
    public async Task ADamagedProjectIsRestoredFromItsBackup()
    {
        string projectRoot = Path.Combine(_root, "Story");
        string backupRoot = Path.Combine(_root, "Backups");
        var layout = new SqliteBackupLayout(backupRoot);
        var catalog = new SqliteBackupCatalog(layout, new SqliteBackupSemanticVerifier());
        SqliteBackupCandidate backup;
        ProjectStoreIdentity identity;
        string databasePath = Path.Combine(projectRoot, SqliteStoreConstants.DatabaseFileName);
        {
            using var events = new MutationEvents();
            var project = ProjectManager.CreateWithStarterContent(events, ProjectTemplate.Novel);
            identity = new ProjectStoreIdentity(project.Id, StoreInstanceId.New());
            using var session = ProjectStoreSession.CreateNew(databasePath, identity);
            var snapshot = new ProjectRecordCollector(projectRoot).Collect(project, identity.StoreInstanceId);
            var saved = await SqliteProjectWriter.SaveVerifiedAsync(session, snapshot, projectRoot);
            // On failure, the assertion message shows the technical failure text.
            Assert.True(saved.SaveResult.IsSuccess, saved.SaveResult.TechnicalFailure);
            // The backup is built from the assets that the save just verified.
            backup = await new SqliteProjectBackupService(layout, catalog)
                .CreateAsync(session, saved.VerifiedAssets!, ProjectBackupReason.Periodic);
        }

        // Overwrite the middle of the database: the strict open refuses it.
        byte[] bytes = await File.ReadAllBytesAsync(databasePath);
        // The write starts at the midpoint and covers at most 4096 bytes with 0x5A. Math.Min keeps
        // the range inside the array: for an 8192-byte file it covers bytes 4096 to 8191.
        Array.Fill(bytes, (byte)0x5A, bytes.Length / 2, Math.Min(4096, bytes.Length / 2));
        await File.WriteAllBytesAsync(databasePath, bytes);
        using (var events = new MutationEvents())
            Assert.Throws<SqliteStoreValidationException>(() => SqliteProjectLoader.Load(databasePath, projectRoot, events));

        // The catalog looks up backups by the source project root and must return the backup
        // created above.
        SqliteBackupCandidate? found = await catalog.FindNewestVerifiedForSourceAsync(projectRoot);
        Assert.NotNull(found);
        Assert.Equal(backup.Manifest.BackupId, found.Manifest.BackupId);

        string restoredRoot = Path.Combine(_root, "Story (restored)");
        // The restore goes into a separate folder as a copy, leaving the damaged project in place.
        SqliteRestoredProject restored = await new SqliteBackupRestoreService(catalog).RestoreAsCopyAsync(found, restoredRoot);
        using var restoredEvents = new MutationEvents();
        var reopened = SqliteProjectLoader.Load(
            Path.Combine(restored.ProjectRoot, SqliteStoreConstants.DatabaseFileName), restored.ProjectRoot, restoredEvents);
        Assert.Equal(identity.ProjectId, reopened.Project.Id);
        // The restored copy keeps the project id but gets a new store instance id.
        Assert.NotEqual(identity.StoreInstanceId, reopened.Metadata.Identity.StoreInstanceId);
    }

    [Fact]
    public async Task ATamperedBackupIsNeverOffered()
    {
        string projectRoot = Path.Combine(_root, "Story");
        var layout = new SqliteBackupLayout(Path.Combine(_root, "Backups"));
        var catalog = new SqliteBackupCatalog(layout, new SqliteBackupSemanticVerifier());
        string databasePath = Path.Combine(projectRoot, SqliteStoreConstants.DatabaseFileName);
        SqliteBackupCandidate backup;
        using (var events = new MutationEvents())
        {
            var project = ProjectManager.CreateWithStarterContent(events, ProjectTemplate.Blank);
            var identity = new ProjectStoreIdentity(project.Id, StoreInstanceId.New());
            using var session = ProjectStoreSession.CreateNew(databasePath, identity);
            var saved = await SqliteProjectWriter.SaveVerifiedAsync(
                session, new ProjectRecordCollector(projectRoot).Collect(project, identity.StoreInstanceId), projectRoot);
            backup = await new SqliteProjectBackupService(layout, catalog)
                .CreateAsync(session, saved.VerifiedAssets!, ProjectBackupReason.Close);
        }

        // Appending text changes the backup database file after it was published.
        await File.AppendAllTextAsync(backup.DatabasePath, "tampered");

        // Both direct verification and the newest-backup search must find no usable candidate.
        Assert.Null((await catalog.VerifyPublishedAsync(backup.Root)).Candidate);
        Assert.Null(await catalog.FindNewestVerifiedForSourceAsync(projectRoot));
    }

    [Fact]
    public async Task AViewerArtifactIsWrittenAndReadBack()
    {
        using var events = new MutationEvents();
        var project = ProjectManager.CreateWithStarterContent(events, ProjectTemplate.Novel);
        // Capture works from the in-memory project, and no save is needed first.
        ViewerArtifactPackage package = ViewerArtifactBuilder.Capture(project, "The Story");
        string path = Path.Combine(_root, "The Story.thrv");

        await new ViewerArtifactPublisher().PublishAsync(package, path);

        await using var stream = File.OpenRead(path);
        using var archive = ViewerArtifactArchive.Open(stream);
        Assert.Equal(package.Manifest.ArtifactId, archive.Manifest.ArtifactId);
        // The Novel starter project produces exactly one book in the manifest.
        var book = Assert.Single(archive.Manifest.Books);
        Assert.Equal(
            package.SceneDetails.Select(scene => scene.Title),
            archive.ReadSceneDetails(book.BookId).Select(scene => scene.Title));
    }

    [Fact]
    public async Task ANoteAttachedToASceneTravelsInTheViewerArtifact()
    {
        using var events = new MutationEvents();
        var project = ProjectManager.CreateWithStarterContent(events, ProjectTemplate.Novel);
        var note = new BackgroundNote();
        project.LibraryManager.BackgroundNoteRoot.Items.Add(note);
        var scene = project.WorkspaceManager.GetAllScenes().First().Scene.Data;
        // Linking the note id to the first scene is the only change made to the starter project.
        scene.AttachedNoteIds.Add(note.Id);

        string path = Path.Combine(_root, "The Story.thrv");

        await new ViewerArtifactPublisher().PublishAsync(ViewerArtifactBuilder.Capture(project, "The Story"), path);

        await using var stream = File.OpenRead(path);
        using var archive = ViewerArtifactArchive.Open(stream);
        // The predicate picks the snapshot entry for the linked scene. Ids are compared by their
        // underlying values, because the archive holds raw values.
        var read = Assert.Single(archive.ReadSceneReadSnapshot(Assert.Single(archive.Manifest.Books).BookId).Scenes, entry => entry.SceneId == scene.Id.Value);
        Assert.Equal([note.Id.Value], read.AttachedNoteIds);
    }

    [Fact]
    public async Task ASavedProjectExportsAsAReadableWebPage()
    {
        string projectRoot = Path.Combine(_root, "Story");
        (ProjectManager project, _, _) = await SaveNewProjectAsync(projectRoot);
        using var events = new MutationEvents();
        ReadableExportPackage package = ReadableExportExtractor.Extract(
            Path.Combine(projectRoot, SqliteStoreConstants.DatabaseFileName), projectRoot, events, DateTimeOffset.UtcNow);
        string page = Path.Combine(_root, "Story.html");

        await new ReadableExportPublisher().PublishWebsiteAsync(package, page, new ReadableWebsiteOptions());

        string html = await File.ReadAllTextAsync(page);
        // Each scene title from the in-memory project must appear somewhere in the exported HTML.
        Assert.All(project.WorkspaceManager.GetAllScenes(), scene => Assert.Contains(scene.Scene.Data.Title, html));
    }

    /// <summary>
    /// The returned snapshot is the one collected before writing, so tests can compare its content
    /// hash against a reopened model.
    /// </summary>
    private static async Task<(ProjectManager Project, ProjectStoreIdentity Identity, ProjectRecordSnapshot Saved)> SaveNewProjectAsync(string projectRoot)
    {
        var events = new MutationEvents();
        var project = ProjectManager.CreateWithStarterContent(events, ProjectTemplate.Novel);
        var identity = new ProjectStoreIdentity(project.Id, StoreInstanceId.New());
        using var session = ProjectStoreSession.CreateNew(Path.Combine(projectRoot, SqliteStoreConstants.DatabaseFileName), identity);
        var snapshot = new ProjectRecordCollector(projectRoot).Collect(project, identity.StoreInstanceId);
        var result = await SqliteProjectWriter.SaveVerifiedAsync(session, snapshot, projectRoot);
        Assert.True(result.SaveResult.IsSuccess, result.SaveResult.TechnicalFailure);
        return (project, identity, snapshot);
    }
}
