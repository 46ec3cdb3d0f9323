/*
 * Drives MainWindowViewModel, taken from the shell harness's service provider, through starting,
 * saving, autosaving, closing, restoring and importing projects. Start stands in a startup
 * argument (--new-project=N, --open-rootless=path, a folder path, or nothing) and then calls
 * TryReopenLastProjectAsync. It also routes store failures into the shared static Failures list
 * and shows an owner window. Close disposes the composition, then the store context, then the
 * window, so a later Start can open the same files. File choosers and the close barrier are
 * replaced through the shell's override properties. Scene titles are read from the shell's
 * non-public _project field.
 */
using System.Reflection;
using Avalonia.Controls;
using Elvoro.AppDomain.Project;
using Elvoro.AvaloniaUI.Composition;
using Elvoro.AvaloniaUI.Shell;
using Elvoro.Tests.Analytics;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Elvoro.Tests.Shell;

/// <summary>
/// New, open, save and Save As through the main window's view model, started as the program starts
/// a window: with the path or switch it was given on the command line.
/// </summary>
[Collection(AnalyticsHeadless.Name)]
public sealed class ProjectLifecycleTests
{
    /// <summary>
    /// Catalog index 0 must start with an empty first-scene title, 1 with "Opening" and 2 with
    /// "Opening image". For 3 (null), the test only checks that there is more than one scene.
    /// </summary>
    [Theory]
    [InlineData(0, "")]
    [InlineData(1, "Opening")]
    [InlineData(2, "Opening image")]
    [InlineData(3, null)]
    public Task NewProjectFromTheCommandLineStartsFromItsTemplate(int catalogIndex, string? firstScene) => AnalyticsHeadless.Run(async () =>
    {
        // The argument is built as, for example, "--new-project=2".
        var (shell, owner) = await Start("--new-project=" + catalogIndex);

        Assert.False(shell.IsStartupLandingVisible);
        // A new project is unsaved until it is filed.
        Assert.False(shell.HasSavedProject);
        var titles = SceneTitles(shell);
        if (firstScene is null)
            Assert.True(titles.Count > 1);
        else
            Assert.Equal(firstScene, titles[0]);
        owner.Close();
    });

    [Fact]
    public Task SaveAsFilesTheProjectWhichReopensAsTheRecentOneAndFromTheCommandLine() => AnalyticsHeadless.Run(async () =>
    {
        var (shell, owner) = await Start("--new-project=2");
        var root = ShellHarness.TempFolder("Night Ferry");

        // The chooser returns the temp root instead of showing a dialog, so Save As files the
        // project there.
        shell.SaveAsRootChooserOverride = _ => Task.FromResult<string?>(root);
        await shell.SaveAsCommand.ExecuteAsync(null);
        Assert.True(shell.HasSavedProject);
        Assert.Equal(Path.GetFullPath(root), shell.CurrentProjectRoot);
        // An explicit save must succeed, after which the saved root heads RecentFiles.
        Assert.True(await shell.SaveCurrentSqliteForTestAsync(owner));
        Assert.Equal(Path.GetFullPath(root), shell.RecentFiles[0].FullPath);
        // The copy a writer carried elsewhere, named on the command line below.
        var copy = ShellHarness.TempFolder("Night Ferry copy");
        Directory.CreateDirectory(copy);
        // Only project.elvoro is copied into the second folder, and that folder then opens as a
        // project by its path.
        File.Copy(Path.Combine(root, "project.elvoro"), Path.Combine(copy, "project.elvoro"));
        // The first shell is closed before the next Start, so its store is released.
        await Close(shell, owner);

        // A plain start restores the most recent project.
        var (restored, restoredOwner) = await Start(null);
        // Failures is static and never cleared, so this check covers every failure reported by any
        // shell in the class up to this point; the message lists them all.
        Assert.True(Failures.Count == 0, string.Join("\n", Failures));
        Assert.Equal(Path.GetFullPath(root), restored.CurrentProjectRoot);
        // The project came from catalog index 2, whose first scene is "Opening image".
        Assert.Equal("Opening image", SceneTitles(restored)[0]);
        await Close(restored, restoredOwner);

        // A bare folder path as the argument opens that folder's project.
        var (named, namedOwner) = await Start(copy);
        Assert.Equal(Path.GetFullPath(copy), named.CurrentProjectRoot);
        Assert.Equal("Opening image", SceneTitles(named)[0]);
        await Close(named, namedOwner);
    });

    [Fact]
    public Task AutosaveWritesAnEditToTheSavedProjectWithoutASave() => AnalyticsHeadless.Run(async () =>
    {
        var (shell, owner) = await Start("--new-project=1");
        var root = ShellHarness.TempFolder("Autosaved");
        // The project is saved to a real root first, and session tracking is started before the
        // edit that autosave should pick up.
        Assert.True(await shell.SaveAsSqliteForTestAsync(root, owner));
        shell.StartSessionTracking();

        Rename(shell, "Opening", "Harbour at dawn");
        // Past the 400 ms autosave debounce; the store on disk is read through a copy while the
        // project stays open.
        await Task.Delay(1500);
        await ShellHarness.Settle();
        var copy = ShellHarness.TempFolder("Autosaved copy");
        Directory.CreateDirectory(copy);
        // Every file whose name starts with project.elvoro is copied, so the copy can be opened
        // while the original store stays open.
        foreach (var file in Directory.EnumerateFiles(root, "project.elvoro*"))
            File.Copy(file, Path.Combine(copy, Path.GetFileName(file)));

        var (reopened, reopenedOwner) = await Start(copy);
        // The renamed title reaching the copy shows that autosave wrote it without an explicit
        // save.
        Assert.Equal("Harbour at dawn", SceneTitles(reopened)[0]);
        await Close(reopened, reopenedOwner);
        await Close(shell, owner);
    });

    [Fact]
    public Task AnUnsavedProjectReopensFromTheCommandLineInItsOwnWindow() => AnalyticsHeadless.Run(async () =>
    {
        var (shell, owner) = await Start("--new-project=1");
        // An edit writes the unsaved (unfiled) project's store.
        Rename(shell, "Opening", "Harbour at dawn");
        // Twenty settle rounds, then a wait until the store context reports it is materialized,
        // because the unfiled store is written after the edit.
        await ShellHarness.Settle(20);
        await ShellHarness.Until(() => shell.ActiveProjectScope.StoreContext!.IsMaterialized);
        // The unfiled store has a folder on disk even though HasSavedProject is false.
        var unfiledRoot = shell.ActiveProjectScope.StoreContext!.RootPath;
        Assert.False(shell.HasSavedProject);
        Assert.True(Directory.Exists(unfiledRoot), $"no store at '{unfiledRoot}'");
        await Close(shell, owner);

        // "--open-rootless=" followed by that folder reopens the unsaved project.
        var (reopened, reopenedOwner) = await Start("--open-rootless=" + unfiledRoot);
        Assert.True(Failures.Count == 0, string.Join("\n", Failures));
        Assert.False(reopened.IsStartupLandingVisible);
        Assert.Equal("Harbour at dawn", SceneTitles(reopened)[0]);
        reopenedOwner.Close();
    });

    [Fact]
    public Task ABackupRestoredAsACopyOpensAsTheProject() => AnalyticsHeadless.Run(async () =>
    {
        var (shell, owner) = await Start("--new-project=1");
        var root = ShellHarness.TempFolder("Lantern Quay");
        Assert.True(await shell.SaveAsSqliteForTestAsync(root, owner));
        Rename(shell, "Opening", "Lanterns on the quay");
        // The close saves and writes the verified backup.
        await shell.RequestCloseAsync(owner);
        // After the saving close, the composition and store are disposed so the backup and the
        // project folder are free for the restore.
        await Close(shell, owner);

        // What the shell does when the project fails to open and the writer chose Restore Copy,
        // a location and a name.
        var services = ShellHarness.Services();
        // The shell and the lifecycle service come from one new provider, so the restore installs
        // into the shell under test.
        var (restored, restoredOwner) = await Start("--new-project=1", services.GetRequiredService<MainWindowViewModel>());
        var lifecycle = services.GetRequiredService<ProjectLifecycleService>();
        // The newest verified backup is looked up by the original project's root.
        var backup = await lifecycle.FindNewestVerifiedBackupForSourceAsync(root);
        Assert.NotNull(backup);
        var copy = Path.Combine(ShellHarness.TempFolder("recovery"), "Lantern Quay Recovered");
        // The non-public StageSqliteScopeInstallation is invoked on the restored shell with the
        // candidate, the ownership source, the root and true, and serves as the staging callback
        // below.
        var stage = typeof(MainWindowViewModel).GetMethod("StageSqliteScopeInstallation", BindingFlags.Instance | BindingFlags.NonPublic)!;
        // The first callback always answers true, the staging callback installs into the restored
        // shell, and the last one does nothing.
        var status = await lifecycle.RestoreBackupAsCopyAsync(
            backup,
            copy,
            (_, _) => Task.FromResult(true),
            (candidate, ownershipSource, projectRoot) =>
                (IProjectScopeInstallation)stage.Invoke(restored, [candidate, ownershipSource, projectRoot, true])!,
            () => { });

        Assert.Equal(ProjectLifecycleTransitionStatus.Applied, status);
        Assert.Equal(Path.GetFullPath(copy), restored.CurrentProjectRoot);
        // The title renamed before the close is the one the restored copy must show.
        Assert.Equal("Lanterns on the quay", SceneTitles(restored)[0]);
        await Close(restored, restoredOwner);
    });

    [Fact]
    public Task ACloseThatThrowsOnceItIsPreparedLeavesTheProjectClosable() => AnalyticsHeadless.Run(async () =>
    {
        var (shell, owner) = await Start("--new-project=1");
        // The barrier throws once the close is prepared; the close must then surface the
        // IOException.
        shell.ClosePreparedBarrier = () => throw new IOException("The close was interrupted.");
        await Assert.ThrowsAsync<IOException>(() => shell.RequestCloseAsync(owner));

        // The writer closes again.
        shell.ClosePreparedBarrier = null;
        // With the barrier cleared, the same shell must still close, returning ProceedAfterSave.
        Assert.Equal(Elvoro.AvaloniaUI.Shell.Files.ProjectTransitionResult.ProceedAfterSave, await shell.RequestCloseAsync(owner));
        await Close(shell, owner);
    });

    [Theory]
    [InlineData(4, ".docx")]
    [InlineData(5, ".md")]
    [InlineData(6, ".scriv")]
    public Task NewProjectFromAManuscriptImportsItsChaptersAsScenes(int catalogIndex, string extension) => AnalyticsHeadless.Run(async () =>
    {
        // For .scriv, the source path is a folder, not a single file.
        var source = Path.Combine(ShellHarness.TempFolder("manuscript"), "Harbour" + extension);
        Directory.CreateDirectory(Path.GetDirectoryName(source)!);
        // All three formats carry the same two chapters, so the same assertions apply to each.
        if (extension == ".scriv")
            WriteScrivenerProject(source, ("The Quay", "Rain fell on the harbour."), ("The Ferry", "The ferry was late."));
        else if (extension == ".md")
            File.WriteAllText(source, "# The Quay\n\nRain fell on the harbour.\n\n# The Ferry\n\nThe ferry was late.\n");
        else
            WriteDocx(source, ("The Quay", "Rain fell on the harbour."), ("The Ferry", "The ferry was late."));

        // The shell is built here and passed to Start so its chooser overrides are set before
        // startup runs the import.
        var shell = ShellHarness.Services().GetRequiredService<MainWindowViewModel>();
        shell.ManuscriptDocumentChooserOverride = (_, _) => Task.FromResult<string?>(source);
        shell.ScrivenerProjectChooserOverride = (_, _) => Task.FromResult<string?>(source);
        shell.ScrivenerImportScopeChooserOverride = _ => Task.FromResult<Elvoro.AppDomain.Import.ScrivenerImportScope?>(Elvoro.AppDomain.Import.ScrivenerImportScope.Manuscript);
        var (started, owner) = await Start("--new-project=" + catalogIndex, shell);

        Assert.False(started.IsStartupLandingVisible);
        // Scenes are read in workspace order. Exactly the two headings must become the titles,
        // with the first chapter's text in the first draft.
        var scenes = ((ProjectManager)typeof(MainWindowViewModel).GetField("_project", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(started)!)
            .WorkspaceManager.GetAllScenes().Select(scene => scene.Scene.Data).ToList();
        Assert.Equal(["The Quay", "The Ferry"], scenes.Select(scene => scene.Title));
        Assert.Contains("Rain fell on the harbour.", scenes[0].Draft.Text);
        owner.Close();
    });

    /// <summary>A Scrivener 3 project: its binder's Draft folder holding one text per chapter.</summary>
    private static void WriteScrivenerProject(string folder, params (string Title, string Text)[] chapters)
    {
        // Each chapter gets an uppercase UUID, a Text binder item, and a
        // Files/Data/<uuid>/content.rtf holding a minimal RTF body.
        var items = new System.Text.StringBuilder();
        foreach (var (title, text) in chapters)
        {
            var uuid = Guid.NewGuid().ToString("D").ToUpperInvariant();
            items.Append($"<BinderItem UUID=\"{uuid}\" Type=\"Text\"><Title>{title}</Title></BinderItem>");
            Directory.CreateDirectory(Path.Combine(folder, "Files", "Data", uuid));
            File.WriteAllText(Path.Combine(folder, "Files", "Data", uuid, "content.rtf"), "{\\rtf1\\ansi " + text + "}");
        }
        // The .scrivx wraps the chapter items in a single DraftFolder binder item titled Draft.
        File.WriteAllText(Path.Combine(folder, "Harbour.scrivx"),
            $"<?xml version=\"1.0\" encoding=\"UTF-8\"?><ScrivenerProject><Binder><BinderItem UUID=\"{Guid.NewGuid():D}\" Type=\"DraftFolder\"><Title>Draft</Title><Children>{items}</Children></BinderItem></Binder></ScrivenerProject>");
    }

    private static void WriteDocx(string path, params (string Heading, string Text)[] chapters)
    {
        // The using declaration disposes the package at the end of the method, which writes the
        // .docx out.
        using var document = DocumentFormat.OpenXml.Packaging.WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document);
        var main = document.AddMainDocumentPart();
        var body = new DocumentFormat.OpenXml.Wordprocessing.Body();
        foreach (var (heading, text) in chapters)
        {
            // Each chapter becomes a Heading1-styled heading paragraph followed by one plain
            // paragraph of text.
            body.Append(new DocumentFormat.OpenXml.Wordprocessing.Paragraph(
                new DocumentFormat.OpenXml.Wordprocessing.ParagraphProperties(new DocumentFormat.OpenXml.Wordprocessing.ParagraphStyleId { Val = "Heading1" }),
                new DocumentFormat.OpenXml.Wordprocessing.Run(new DocumentFormat.OpenXml.Wordprocessing.Text(heading))));
            body.Append(new DocumentFormat.OpenXml.Wordprocessing.Paragraph(
                new DocumentFormat.OpenXml.Wordprocessing.Run(new DocumentFormat.OpenXml.Wordprocessing.Text(text))));
        }
        main.Document = new DocumentFormat.OpenXml.Wordprocessing.Document(body);
    }

    /// <summary>Store failures the shells report instead of showing a dialog.</summary>
    private static readonly List<Exception> Failures = [];

    /// <summary>Renames a scene through its Library editor, as the writer does.</summary>
    private static void Rename(MainWindowViewModel shell, string from, string to)
    {
        // The Library is initialized so that its category tree exists before it is walked.
        shell.Library.EnsureInitialized();
        // Walk is pre-order: each node comes before all of its descendants, at every level.
        IEnumerable<Elvoro.AvaloniaUI.Library.ViewModels.Nodes.LibraryNodeViewModel> Walk(IEnumerable<Elvoro.AvaloniaUI.Library.ViewModels.Nodes.LibraryNodeViewModel> level) =>
            level.SelectMany(node => Walk(node.Children).Prepend(node));
        shell.Library.OpenEditorFor(Walk(shell.Library.Categories.SelectMany(category => category.Children))
            .First(node => node.GetType().Name == "SceneNodeViewModel" && node.Name == from));
        // Setting TitleDraft alone is not enough; ApplyTitleCommand commits it, and the assertion
        // then reads the project's scene titles.
        var editor = Assert.IsType<Elvoro.AvaloniaUI.Library.ViewModels.Editing.Scene.SceneEditorViewModel>(shell.Library.ActiveEditor);
        editor.TitleDraft = to;
        editor.ApplyTitleCommand.Execute(null);
        Assert.Contains(to, SceneTitles(shell));
    }

    /// <summary>The window closes: its scopes go, and its store (and lock) as its process ends.</summary>
    private static async Task Close(MainWindowViewModel shell, Window owner)
    {
        // The store context is taken before the composition is disposed and is disposed after it.
        // It is null when the scope has no store context.
        var store = shell.ActiveProjectScope.StoreContext;
        await shell.DisposeCompositionForTestAsync();
        store?.Dispose();
        owner.Close();
    }

    private static async Task<(MainWindowViewModel Shell, Window Owner)> Start(string? startupArgument, MainWindowViewModel? shell = null)
    {
        shell ??= ShellHarness.Services().GetRequiredService<MainWindowViewModel>();
        // The reporter is replaced on every Start, so failures from every shell go into the same
        // static list.
        shell.SqliteFailureReporter = failure => { Failures.Add(failure); return Task.CompletedTask; };
        var owner = new Window();
        owner.Show();
        // The owner is shown before it is handed out through WindowResolver.
        shell.WindowResolver = () => owner;
        // A null argument makes startup restore the most recent project.
        shell.StartupProjectPathOverride = startupArgument;
        await shell.TryReopenLastProjectAsync();
        return (shell, owner);
    }

    /// <summary>
    /// Reads the non-public _project field; the null-forgiving cast fails if no project is loaded.
    /// </summary>
    private static ProjectManager ProjectOf(MainWindowViewModel shell) =>
        (ProjectManager)typeof(MainWindowViewModel).GetField("_project", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(shell)!;

    private static List<string> SceneTitles(MainWindowViewModel shell) =>
        ProjectOf(shell).WorkspaceManager.GetAllScenes().Select(scene => scene.Scene.Data.Title).ToList();
}
