/*
 * Tests manuscript import from docx and markdown files written to temp paths. Headings split the
 * text into scenes, and bold and italic become format runs. The docx scenes then seed a project
 * whose story holds them as draft-sourced scenes. A file that is not a readable docx is refused
 * with a DocxImportException naming the file, and each test deletes its file in finally.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Elvoro.AppDomain.Import;
using Elvoro.AppDomain.Library.StoryPosition;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Settings;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.VisualCore.Text;
using Xunit;

namespace Elvoro.Tests.Import;

public class ManuscriptImportTests
{
    [Fact]
    public void WordManuscriptBecomesAProjectWithOneScenePerHeading()
    {
        string path = Path.Combine(Path.GetTempPath(), $"elvoro-import-{Guid.NewGuid():N}.docx");
        try
        {
            // The "***" paragraph splits Departure, so the text after it becomes a third scene.
            // That scene has no heading, and the assertion expects the file's base name followed
            // by " 3" as its title.
            WriteDocx(path,
                Heading("Arrival"), Plain("She came home at dusk."),
                Heading("Departure"), Bold("He left"), Plain("***"), Plain("Nobody followed."));

            ManuscriptImportReadResult read = DocxManuscriptReader.ReadFile(path);

            Assert.Equal(["Arrival", "Departure", Path.GetFileNameWithoutExtension(path) + " 3"],
                read.Scenes.Select(scene => scene.Title));
            Assert.Equal("She came home at dusk.", read.Scenes[0].Text);
            // The bold run's length equals that of "He left", 7 characters, so the run covers
            // exactly the bold paragraph's text.
            Assert.Contains(read.Scenes[1].FormatRuns, run => run.Kind == FormatKind.Bold && run.Length == "He left".Length);

            ProjectManager project = ManuscriptProjectFactory.Create(new MutationEvents(), read.Scenes);
            IReadOnlyList<SceneData> scenes = SceneTreeTraversal.Scenes(project.LibraryManager.StoryScenePosition);
            // Only the first two scenes are checked, so the title of the untitled third scene is
            // not asserted here.
            Assert.Equal(["Arrival", "Departure"], scenes.Take(2).Select(scene => scene.Title));
            Assert.Equal("She came home at dusk.", scenes[0].Draft.Text);
            Assert.True(scenes[0].IsDraftSourced);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void MarkdownManuscriptSplitsAtHeadings()
    {
        string path = Path.Combine(Path.GetTempPath(), $"elvoro-import-{Guid.NewGuid():N}.md");
        try
        {
            File.WriteAllText(path, "# One\n\nThe first *scene*.\n\n# Two\n\nThe second scene.\n");

            ManuscriptImportReadResult read = MarkdownManuscriptReader.ReadFile(path);

            Assert.Equal(["One", "Two"], read.Scenes.Select(scene => scene.Title));
            // Trim makes the check indifferent to line breaks around the scene text.
            Assert.Equal("The second scene.", read.Scenes[1].Text.Trim());
            Assert.Contains(read.Scenes[0].FormatRuns, run => run.Kind == FormatKind.Italic);
        }
        finally
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// Empty content is tested as well as plain text, and both must throw DocxImportException
    /// rather than any other error.
    /// </summary>
    [Theory]
    [InlineData("not a word file")]
    [InlineData("")]
    public void UnreadableWordFileIsRefusedWithItsName(string content)
    {
        string path = Path.Combine(Path.GetTempPath(), $"elvoro-broken-{Guid.NewGuid():N}.docx");
        try
        {
            File.WriteAllText(path, content);
            var failure = Assert.Throws<DocxImportException>(() => DocxManuscriptReader.ReadFile(path));
            Assert.Equal(Path.GetFileName(path), failure.SourcePath);
        }
        finally
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// A paragraph with the Heading1 style id, which the reader takes as the start of a scene with
    /// this title.
    /// </summary>
    private static Paragraph Heading(string text) =>
        new(new ParagraphProperties(new ParagraphStyleId { Val = "Heading1" }), new Run(new Text(text)));

    private static Paragraph Plain(string text) => new(new Run(new Text(text)));

    private static Paragraph Bold(string text) => new(new Run(new RunProperties(new DocumentFormat.OpenXml.Wordprocessing.Bold()), new Text(text)));

    private static void WriteDocx(string path, params Paragraph[] paragraphs)
    {
        using WordprocessingDocument document = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);
        MainDocumentPart main = document.AddMainDocumentPart();
        main.Document = new Document(new Body(paragraphs.Cast<OpenXmlElement>()));
        main.Document.Save();
    }
}
