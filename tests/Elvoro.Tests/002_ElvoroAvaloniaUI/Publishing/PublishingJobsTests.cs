/*
 * Runs publishing end to end through the program's services. Each test resolves
 * MainWindowViewModel from AppServices, opens a two-scene manuscript, shows a headless window, and
 * drives the Beta Reading, Books and Export view models through their commands. File choices are
 * answered by assigning the view models' delegates and overrides before a command runs. Results
 * are checked by reading back what was written: .thrv archives through ViewerArtifactArchive, Word
 * bytes through Open XML, and Scrivener folders through the manuscript reader. Every test works in
 * its own TempFolder, and Settle pumps the dispatcher after each step so bindings, dialogs and
 * popups catch up.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using DocumentFormat.OpenXml.Packaging;
using Body = DocumentFormat.OpenXml.Wordprocessing.Body;
using Document = DocumentFormat.OpenXml.Wordprocessing.Document;
using Paragraph = DocumentFormat.OpenXml.Wordprocessing.Paragraph;
using ParagraphProperties = DocumentFormat.OpenXml.Wordprocessing.ParagraphProperties;
using ParagraphStyleId = DocumentFormat.OpenXml.Wordprocessing.ParagraphStyleId;
using Run = DocumentFormat.OpenXml.Wordprocessing.Run;
using Text = DocumentFormat.OpenXml.Wordprocessing.Text;
using Elvoro.AppDomain.Export;
using Elvoro.AppDomain.Export.Scrivener;
using Elvoro.AppDomain.Import;
using Elvoro.AppDomain.Library.StoryPosition;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Settings;
using Elvoro.AvaloniaUI.BetaReading.ViewModels;
using Elvoro.AvaloniaUI.BetaReading.Views;
using Elvoro.AvaloniaUI.Books.Views;
using Elvoro.AvaloniaUI.Composition;
using Elvoro.AvaloniaUI.Dialogs;
using Elvoro.AvaloniaUI.Export.ViewModels;
using Elvoro.AvaloniaUI.Shared.Reordering;
using Elvoro.AvaloniaUI.Shell;
using Elvoro.AvaloniaUI.Shell.Files;
using Elvoro.Tests.Analytics;
using Elvoro.Viewer.Contracts;
using Elvoro.Viewer.Contracts.Library;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Elvoro.Tests.Publishing;

/// <summary>
/// Publishing as the program joins it: the real services and main window view model with a small
/// drafted manuscript open, the Beta Reading, Books and Export view models driven through their
/// commands, in the one headless session the 002 tests share. Only the platform's file pickers are
/// stood in for (the headless platform has none); every other step is the program's own.
/// </summary>
[Collection(AnalyticsHeadless.Name)]
public sealed class PublishingJobsTests
{
    /// <summary>
    /// Two scenes with known titles and text. The import and export tests assert these exact
    /// strings, and WriteSource repeats them for .md and .scriv, so they must change together.
    /// </summary>
    private static readonly ManuscriptImportScene[] Manuscript =
    [
        new("Arrival", "She came home at dusk.", []),
        new("Departure", "He left before dawn.", []),
    ];

    [Fact]
    public Task SendToReadersWritesAReviewPackageWithTheSheetQuestions() => AnalyticsHeadless.Run(async () =>
    {
        using var temp = new TempFolder();
        // The view is the window's content, bound to the shell's Beta Reading view model, so the
        // sheet tab is built in the window.
        var (shell, window) = await OpenManuscript(temp, content: shell => new BetaReadingView { DataContext = shell.BetaReading });
        var beta = shell.BetaReading!;
        beta.OnActivated();
        beta.SelectedTab = BetaReadingTab.Sheets;
        // Adds one question; the Single() that follows fails if the command adds none or more than
        // one.
        beta.AddSheetQuestionCommand.Execute(null);
        beta.SheetQuestions.Single().Prompt = "Who did you trust?";
        beta.ReaderPackageIncludeLibrary = true;
        await Settle();

        var package = await SendToReaders(shell, temp);

        // Reads the package back from disk. Exactly one book must carry a review spec, and that
        // spec must hold the prompt typed above.
        using var archive = ViewerArtifactArchive.Open(File.OpenRead(package));
        var book = Assert.Single(archive.Manifest.Books, candidate => candidate.HasReviewSpec);
        Assert.Contains(archive.ReadReviewSpec(book.BookId).Questions, question => question.Prompt == "Who did you trust?");
        // ReaderPackageIncludeLibrary, set above, shows up as the Library section, and the scene
        // snapshot proves the drafted text went in.
        Assert.True(archive.Includes(ViewerSectionKind.Library));
        Assert.Contains(archive.ReadSceneReadSnapshot(book.BookId).Documents, document => document.Text.Contains("She came home at dusk."));
        window.Close();
    });

    [Fact]
    public Task AReviewerOpensThePackageCommentsAndSavesTheReviewedCopy() => AnalyticsHeadless.Run(async () =>
    {
        using var temp = new TempFolder();
        // save defaults to true, so the manuscript is saved into the temp folder before the
        // package is written.
        var (author, authorWindow) = await OpenManuscript(temp);
        var package = await SendToReaders(author, temp);
        // The author's window closes before Review opens a shell and window of the reader's own.
        authorWindow.Close();

        var reviewed = await Review(package, temp);

        using var archive = ViewerArtifactArchive.Open(File.OpenRead(reviewed));
        // One response set, named after the reader and holding the comment Review typed on the
        // first target.
        var set = Assert.Single(archive.ReadResponseSets());
        Assert.Equal("Ada", set.ReaderName);
        Assert.Contains(set.TargetResponses, response => response.Comment == "The ending landed.");
    });

    [Fact]
    public Task AReadersReviewedPackageIsImportedAndShownInTheResults() => AnalyticsHeadless.Run(async () =>
    {
        using var temp = new TempFolder();
        var (author, window) = await OpenManuscript(temp, content: shell => new BetaReadingView { DataContext = shell.BetaReading });
        var package = await SendToReaders(author, temp);
        var reviewed = await Review(package, temp);
        var beta = author.BetaReading!;
        beta.OnActivated();
        beta.SelectedTab = BetaReadingTab.Groups;
        await Settle();
        // A feedback group is created first, so the import has a group to file the package into.
        beta.CreateFeedbackGroupCommand.Execute(null);
        // The file picker and the destination chooser stand in for the owner's choices.
        beta.ImportDelegate = () => Task.FromResult<IReadOnlyList<BetaFeedbackImportFile>>([new(Path.GetFileName(reviewed), reviewed)]);
        beta.ImportTargetDelegate = null;

        // ImportCommand is awaited directly, so the import has finished before the tab changes to
        // Results.
        await beta.ImportCommand.ExecuteAsync(null);
        beta.SelectedTab = BetaReadingTab.Results;
        // The comments page is chosen explicitly; Single() fails if Pages holds no comment page or
        // several.
        beta.ActivePage = beta.Pages.OfType<BetaCommentsPageVm>().Single();
        await Settle();

        // The import must raise no warnings, and the reader named in Review must appear among the
        // results' reader choices.
        Assert.Empty(beta.ImportWarnings);
        Assert.Contains(beta.ResultsReaderChoices, reader => reader.ReaderName == "Ada");
        // The group the package was filed into is read by the results pages, and its comment shown.
        var results = window.GetVisualDescendants().OfType<ResultsView>().Single(view => view.IsEffectivelyVisible);
        var shown = results.GetVisualDescendants().OfType<TextBlock>().Where(text => text.IsEffectivelyVisible).Select(text => text.Text).ToList();
        // The visible texts are joined into the failure message, so a missing comment shows what
        // the view did display.
        Assert.True(shown.Contains("The ending landed."), string.Join(" | ", shown));
        window.Close();
    });

    [Fact]
    public Task ABookIsAddedToTheSeriesAndMovedFirst() => AnalyticsHeadless.Run(async () =>
    {
        using var temp = new TempFolder();
        // save: false skips the SQLite save; the Books control binds to the shell itself.
        var (shell, window) = await OpenManuscript(temp, save: false, content: shell => new BooksControl { DataContext = shell });
        // At first the opened manuscript is the only series book, which Single() asserts.
        var first = shell.SeriesWorkspaceChoices.Single();

        shell.AddSeriesWorkspaceCommand.Execute(ProjectTemplate.Novel);
        await Settle();
        var added = shell.SeriesWorkspaceChoices.Last();
        // Places the added book before the first one by id; the assertion needs Reorder to report
        // success.
        Assert.True(shell.BooksReorderTarget!.Reorder([added.Id], first.Id, ReorderPlacement.Before));
        await Settle();

        var list = window.GetVisualDescendants().OfType<ListBox>().Single();
        // The list must show the new order: the added book, then the first one.
        Assert.Equal([added.Name, first.Name], list.Items.Cast<MainWindowViewModel.SeriesWorkspaceChoice>().Select(choice => choice.Name));
        window.Close();
    });

    [Fact]
    public Task ABookIsRenamedOnItsRowByDoubleClickAndByItsMenu() => AnalyticsHeadless.Run(async () =>
    {
        using var temp = new TempFolder();
        var (shell, window) = await OpenManuscript(temp, save: false, content: shell => new BooksControl { DataContext = shell });
        shell.AddSeriesWorkspaceCommand.Execute(ProjectTemplate.Novel);
        await Settle();
        var other = shell.SeriesWorkspaceChoices.Last().Name;
        // The rows are built anew whenever the current book changes, so each lookup finds the row of that moment.
        Grid Row(int index) => window.GetVisualDescendants().OfType<Grid>().Where(grid => grid.Classes.Contains("nav-row")).ElementAt(index);
        TextBox Box(int index) => Row(index).GetVisualDescendants().OfType<TextBox>().Single();
        // Right of the title's text, where the row shows nothing.
        Point At(int index) => Row(index).TranslatePoint(new Point(Row(index).Bounds.Width - 40, Row(index).Bounds.Height / 2), window)!.Value;
        // A press and a release on the same row, with a Settle after each. Because At is looked up
        // again, the release is aimed at the row as rebuilt after the press.
        async Task Click(int index, MouseButton button)
        {
            window.MouseDown(At(index), button);
            await Settle();
            window.MouseUp(At(index), button);
            await Settle();
        }
        var opened = new List<Avalonia.Controls.Primitives.Popup>();
        // Records every popup that opens, so each context menu can be found; disposing at the end
        // removes the class handler.
        using var watch = Avalonia.Controls.Primitives.Popup.IsOpenProperty.Changed.AddClassHandler<Avalonia.Controls.Primitives.Popup>((popup, _) => { if (popup.IsOpen) opened.Add(popup); });
        void Enter(int index) => Box(index).RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
        void Escape(int index) => Box(index).RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Escape });

        // The first book is not the current one: the double-click's first press makes it current.
        await Click(0, MouseButton.Left);
        // The second click lands on the row that is now current and opens its rename box.
        await Click(0, MouseButton.Left);
        Assert.True(Box(0).IsVisible);
        Box(0).Text = "The Harbour";
        // Enter commits the name straight away, so the assertion that follows needs no Settle.
        Enter(0);
        Assert.Equal("The Harbour", shell.SelectedSeriesWorkspace.Name);
        await Settle();

        // Right-clicking the second book opens its menu; the Rename item is found by its header
        // and clicked by raising its routed event.
        await Click(1, MouseButton.Right);
        var rename = Assert.Single(opened).Child!.GetLogicalDescendants().OfType<MenuItem>().Single(item => item.Header as string == "Rename");
        rename.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Assert.True(Box(1).IsVisible);
        // A name made only of spaces is not taken: the box closes and the book keeps its earlier
        // name.
        Box(1).Text = "  ";
        Enter(1);
        Assert.False(Box(1).IsVisible);
        Assert.Equal(other, shell.SelectedSeriesWorkspace.Name);

        // A right-click on the first book whose release finds no row under the pointer, as a quick
        // click's release does on the screen: the press makes the book current and builds the rows
        // anew, and the release and the menu request come before the new rows take the pointer. The
        // headless window draws the new rows before each input, so here the release lands on the
        // note below the list. The first menu closes as a click on its item would close it.
        opened.Single().Close();
        // Clearing the list lets the Assert.Single below see only the menu that this right-click
        // opens.
        opened.Clear();
        var note = window.GetVisualDescendants().OfType<TextBlock>().Single(text => text.Classes.Contains("meta"));
        window.MouseDown(At(0), MouseButton.Right);
        // The release is aimed at the centre of the meta note, away from every row.
        window.MouseUp(note.TranslatePoint(new Point(note.Bounds.Width / 2, note.Bounds.Height / 2), window)!.Value, MouseButton.Right);
        await Settle();
        // The menu still opens for the first book, even though the release landed on no row.
        rename = Assert.Single(opened).Child!.GetLogicalDescendants().OfType<MenuItem>().Single(item => item.Header as string == "Rename");
        rename.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Assert.True(Box(0).IsVisible);
        // Escape closes the editor and keeps the old name.
        Box(0).Text = "Never Mind";
        Escape(0);
        // Escape discards the typed text, so the name stays the one set by the double-click.
        Assert.Equal("The Harbour", shell.SelectedSeriesWorkspace.Name);
        Assert.False(Box(0).IsVisible);
        window.Close();
    });

    [Theory]
    [InlineData("Markdown")]
    [InlineData("Clipboard")]
    [InlineData("Word")]
    [InlineData("Fountain")]
    [InlineData("Scrivener")]
    [InlineData("Presentation")]
    public Task EachDocumentExportHoldsTheManuscript(string format) => AnalyticsHeadless.Run(async () =>
    {
        using var temp = new TempFolder();
        var (shell, window) = await OpenManuscript(temp, save: false);
        var export = shell.Export;
        string? text = null;
        // The save pickers stand in here: each hands what the program would write to a file.
        export.SaveDelegate = content => { text = content; return Task.CompletedTask; };
        // Word export hands over bytes, so WordText turns them into paragraph text before the
        // checks.
        export.ExportDocxDelegate = bytes => { text = WordText(bytes); return Task.CompletedTask; };
        export.ExportFountainDelegate = content => { text = content; return Task.CompletedTask; };
        // Scrivener export writes a transfer folder under temp through the desktop publisher, then
        // reads that folder's manuscript scenes back and joins their text.
        export.ExportScrivenerTransferDelegate = async plan =>
        {
            var root = Path.Combine(temp.Path, "Transfer");
            await DesktopDocumentExportPublisher.Default.PublishScrivenerTransferAsync(root, plan);
            text = string.Join("\n", ScrivenerManuscriptReader.Read(root, ScrivenerImportScope.Manuscript).Select(scene => scene.Text));
        };
        // The website export publishes an HTML file with the view model's own website options and
        // reads the file back.
        export.ExportProjectWebsiteDelegate = async () =>
        {
            var site = Path.Combine(temp.Path, "Story.html");
            await export.PublishProjectHtmlAsync!(site, DateTimeOffset.UtcNow, export.BuildWebsiteOptions(), CancellationToken.None);
            text = File.ReadAllText(site);
        };

        // Presentation has no branch of its own and falls through to the default, the website
        // export.
        var command = format switch
        {
            "Markdown" => export.SaveCommand,
            "Clipboard" => export.CopyToClipboardCommand,
            "Word" => export.ExportDocxCommand,
            "Fountain" => export.ExportFountainCommand,
            "Scrivener" => export.ExportScrivenerTransferCommand,
            _ => export.ExportProjectWebsiteCommand,
        };
        // The command is started but not yet awaited, because it waits on the options dialog that
        // the next steps answer.
        var running = command.ExecuteAsync(null);
        await Settle();
        // The export options dialog the main window opens, set to the full text and confirmed
        // (the choices it remembers are the user's, kept in their settings).
        var dialog = Assert.IsType<ExportOptionsWindow>(Assert.Single(window.OwnedWindows));
        // Full detail is chosen so that both scenes' text is exported, then the dialog's Export
        // button is clicked through its routed event.
        export.SelectedDetail = export.DetailChoices.Single(choice => choice.Detail == ExportDetail.Full);
        dialog.FindControl<Button>("ExportButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await running;
        // In the clipboard case the text is read back from the window's clipboard after the
        // command ends.
        if (format == "Clipboard")
            text = await window.Clipboard!.TryGetTextAsync();

        Assert.NotNull(text);
        Assert.Contains("She came home at dusk.", text);
        Assert.Contains("He left before dawn.", text);
        window.Close();
    });

    [Fact]
    public Task TheInteractiveViewerHoldsTheManuscriptWithoutReviewQuestions() => AnalyticsHeadless.Run(async () =>
    {
        using var temp = new TempFolder();
        var (shell, window) = await OpenManuscript(temp, save: false);
        var path = Path.Combine(temp.Path, "Story.thrv");

        // No review questions were set up, so the single book must come out without a review spec.
        await shell.PublishViewerArtifactForTestAsync(path, ViewerInclusionPresets.Default.Kinds);

        using var archive = ViewerArtifactArchive.Open(File.OpenRead(path));
        var book = Assert.Single(archive.Manifest.Books);
        Assert.False(book.HasReviewSpec);
        // Only the manuscript documents are compared, and they must come in scene order.
        Assert.Equal(["She came home at dusk.", "He left before dawn."],
            archive.ReadSceneReadSnapshot(book.BookId).Documents.Where(document => document.Kind == ViewerDocumentKind.Manuscript).Select(document => document.Text));
        window.Close();
    });

    [Theory]
    [InlineData(".md")]
    [InlineData(".docx")]
    [InlineData(".scriv")]
    public Task AManuscriptIsImportedAsTheWorkspaceScenes(string format) => AnalyticsHeadless.Run(async () =>
    {
        using var temp = new TempFolder();
        // A new shell with no manuscript switched in, so the scenes asserted below can only come
        // from the import.
        var shell = AppServices.BuildAppProvider().GetRequiredService<MainWindowViewModel>();
        var window = Show(shell, null);
        var source = WriteSource(temp, format);
        // The platform pickers stand in here; the Scrivener scope question is answered "Manuscript".
        shell.ManuscriptDocumentChooserOverride = (_, _) => Task.FromResult<string?>(source);
        shell.ScrivenerProjectChooserOverride = (_, _) => Task.FromResult<string?>(source);
        shell.ScrivenerImportScopeChooserOverride = _ => Task.FromResult<ScrivenerImportScope?>(ScrivenerImportScope.Manuscript);

        // A .scriv folder goes through the Scrivener project importer; .md and .docx go through
        // the document importer.
        var command = format == ".scriv"
            ? shell.ImportScrivenerProjectToWorkspaceScenesCommand
            : shell.ImportManuscriptDocumentToWorkspaceScenesCommand;
        await command.ExecuteAsync(null);

        // Scenes are read from the library's story position in tree order. The titles must match
        // the headings, and the first scene's draft must match its text.
        var scenes = SceneTreeTraversal.Scenes(shell.LibraryManager.StoryScenePosition);
        Assert.Equal(["Arrival", "Departure"], scenes.Select(scene => scene.Title));
        Assert.Equal("She came home at dusk.", scenes[0].Draft.Text);
        window.Close();
    });

    /// <summary>The drafted manuscript opened in the real shell, saved into the temp folder when asked.</summary>
    private static async Task<(MainWindowViewModel Shell, Window Window)> OpenManuscript(
        TempFolder temp, bool save = true, Func<MainWindowViewModel, Control>? content = null)
    {
        var shell = AppServices.BuildAppProvider().GetRequiredService<MainWindowViewModel>();
        // The manuscript project is switched in before the window is shown, so the content control
        // binds to a loaded project.
        await shell.SwitchProjectForCompositionTestAsync(ManuscriptProjectFactory.Create(new MutationEvents(), Manuscript));
        var window = Show(shell, content?.Invoke(shell));
        if (save)
            Assert.True(await shell.SaveAsSqliteForTestAsync(Path.Combine(temp.Path, $"Story-{Guid.NewGuid():N}"), window));
        await Settle();
        return (shell, window);
    }

    /// <summary>The reader package the sheet's Send button writes, at a chosen path.</summary>
    private static async Task<string> SendToReaders(MainWindowViewModel shell, TempFolder temp)
    {
        // The GUID in the .thrv name keeps each package written to the shared temp folder
        // distinct.
        var path = Path.Combine(temp.Path, $"Story-{Guid.NewGuid():N}.thrv");
        await shell.PublishReaderPackageArtifactForTestAsync(path);
        return path;
    }

    /// <summary>A reader, in a project of their own, opens the package in the review view, comments on
    /// the first target and saves the reviewed copy.</summary>
    private static async Task<string> Review(string package, TempFolder temp)
    {
        var reader = AppServices.BuildAppProvider().GetRequiredService<MainWindowViewModel>();
        var beta = reader.BetaReading!;
        var window = Show(reader, new BetaReadingView { DataContext = beta });
        beta.SelectedTab = BetaReadingTab.Review;
        await Settle();
        // The visible ReviewView must be bound to the same Beta Reading view model that the test
        // drives.
        var view = window.GetVisualDescendants().OfType<ReviewView>().Single(control => control.IsEffectivelyVisible);
        Assert.Same(beta, view.DataContext);
        string? saved = null;
        beta.ReviewProjectPickerDelegate = () => Task.FromResult<string?>(package);
        // The export delegate writes the bytes under the name the program gives and returns that
        // path, which Review hands back.
        beta.ReviewerExportDelegate = async (bytes, name) =>
        {
            saved = Path.Combine(temp.Path, name);
            await File.WriteAllBytesAsync(saved, bytes);
            return saved;
        };

        await beta.OpenReviewProjectCommand.ExecuteAsync(null);
        await Settle();
        // ReviewStatus is the failure message, so a package that does not open explains itself.
        Assert.True(beta.HasReviewProject, beta.ReviewStatus);
        Assert.NotEmpty(beta.ReviewTargets);
        beta.ReviewerName = "Ada";
        // Only the first target gets a comment, and the callers assert exactly this text and
        // reader name.
        beta.ReviewTargets[0].Comment = "The ending landed.";
        await beta.ExportReviewResponsesCommand.ExecuteAsync(null);

        window.Close();
        // saved is still null if the export never reached the delegate.
        Assert.NotNull(saved);
        return saved!;
    }

    private static string WriteSource(TempFolder temp, string format)
    {
        var path = Path.Combine(temp.Path, "Manuscript" + format);
        switch (format)
        {
            case ".md":
                // Level-one Markdown headings carry the scene titles, and the paragraph under each
                // heading carries its text.
                File.WriteAllText(path, "# Arrival\n\nShe came home at dusk.\n\n# Departure\n\nHe left before dawn.\n");
                break;
            case ".docx":
                // Each scene becomes a Heading1 paragraph with its title, then a plain paragraph
                // with its text; disposing the document writes the file.
                using (var document = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
                {
                    var body = new Body();
                    foreach (var scene in Manuscript)
                    {
                        body.Append(new Paragraph(new ParagraphProperties(new ParagraphStyleId { Val = "Heading1" }), new Run(new Text(scene.Title))));
                        body.Append(new Paragraph(new Run(new Text(scene.Text))));
                    }
                    document.AddMainDocumentPart().Document = new Document(body);
                }
                break;
            default:
                // The .scriv path is a folder. A .scrivx binder lists two Text items under the
                // DraftFolder, and each item's text sits in Files/Data/<UUID>/content.rtf.
                Directory.CreateDirectory(path);
                File.WriteAllText(Path.Combine(path, "Manuscript.scrivx"), """
                    <ScrivenerProject><Binder>
                      <BinderItem UUID="11111111-1111-1111-1111-111111111111" Type="DraftFolder"><Title>Draft</Title><Children>
                        <BinderItem UUID="22222222-2222-2222-2222-222222222222" Type="Text"><Title>Arrival</Title></BinderItem>
                        <BinderItem UUID="33333333-3333-3333-3333-333333333333" Type="Text"><Title>Departure</Title></BinderItem>
                      </Children></BinderItem>
                    </Binder></ScrivenerProject>
                    """);
                // These ids are the binder UUIDs above, which is how each content.rtf is tied to
                // its scene.
                foreach (var (id, text) in new[] { ("22222222-2222-2222-2222-222222222222", "She came home at dusk."), ("33333333-3333-3333-3333-333333333333", "He left before dawn.") })
                {
                    var folder = Path.Combine(path, "Files", "Data", id);
                    Directory.CreateDirectory(folder);
                    // A minimal RTF document: the opening group and header, the text, then the
                    // closing brace.
                    File.WriteAllText(Path.Combine(folder, "content.rtf"), "{\\rtf1 " + text + "}");
                }
                break;
        }
        return path;
    }

    private static string WordText(byte[] bytes)
    {
        using var stream = new MemoryStream(bytes);
        using var document = WordprocessingDocument.Open(stream, false);
        // Joins the text of every body paragraph with newlines, so the assertions can look for
        // each scene's sentence.
        return string.Join("\n", document.MainDocumentPart!.Document.Body!.Descendants<Paragraph>().Select(paragraph => paragraph.InnerText));
    }

    private static Window Show(MainWindowViewModel shell, Control? content)
    {
        var window = new Window { Width = 1400, Height = 900, DataContext = shell, Content = content };
        // WindowResolver hands this window to the shell, so the dialogs it opens, such as the
        // export options, can be looked for in OwnedWindows.
        shell.WindowResolver = () => window;
        window.Show();
        return window;
    }

    private static async Task Settle()
    {
        // Six rounds, each running the dispatcher jobs and then pausing 20 ms, about 120 ms in
        // all.
        for (var i = 0; i < 6; i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }

    /// <summary>
    /// A uniquely named folder under the system temp path, created on construction and deleted with
    /// all its contents on dispose.
    /// </summary>
    private sealed class TempFolder : IDisposable
    {
        public string Path { get; } = Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"elvoro-publishing-{Guid.NewGuid():N}")).FullName;

        public void Dispose()
        {
            // An IOException on delete, such as one from a file still in use, is ignored, so
            // cleanup does not fail the test.
            try { Directory.Delete(Path, recursive: true); }
            catch (IOException) { }
        }
    }
}
