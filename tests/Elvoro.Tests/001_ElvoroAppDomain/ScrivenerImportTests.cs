/*
 * Tests reading binder-based projects with ScrivenerManuscriptReader. A round trip exports a
 * two-scene project through ScrivenerExportService, writes the transfer plan's directories and
 * documents under a temp root, and reads back the same titles, texts and folder path. A
 * hand-written project file with draft, research and trash folders checks which texts each import
 * scope returns and that RTF content becomes plain text. A truncated project file must throw
 * ScrivenerImportException naming the project directory.
 */
using Elvoro.AppDomain.Export;
using Elvoro.AppDomain.Export.Scrivener;
using Elvoro.AppDomain.Import;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Settings;
using Xunit;

namespace Elvoro.Tests.Import;

public class ScrivenerImportTests
{
    [Fact]
    public void ScrivenerTransferReadsBackAsTheExportedScenesInOrder()
    {
        ManuscriptImportScene[] source =
        [
            new("Arrival", "She came home at dusk.\nThe door was open.", []),
            new("Departure", "He left before dawn.", [])
            {
                LibraryFolderPath = [new ManuscriptImportFolder(Guid.NewGuid(), "Part Two")],
            },
        ];
        ProjectManager project = ManuscriptProjectFactory.Create(new MutationEvents(), source);
        ExportOptions options = new(ExportDetail.Full, OnScreenOnly: false);
        var export = new ScrivenerExportService(project.LibraryManager);
        // Capture first, then export: the captured transfer is handed back together with the same
        // options to build the plan.
        ScrivenerTransferPlan plan = export.ExportTransfer(export.CaptureTransfer(options), options);

        string root = Path.Combine(Path.GetTempPath(), $"elvoro-scrivener-{Guid.NewGuid():N}");
        try
        {
            // Written as the program's publisher lays it out: directories, then documents.
            foreach (string directory in plan.Directories)
                Directory.CreateDirectory(Path.Combine(root, directory));
            // The directories must exist first, because File.WriteAllBytes does not create missing
            // parent folders.
            foreach (ScrivenerTransferDocument document in plan.Documents)
                File.WriteAllBytes(Path.Combine(root, document.RelativePath), document.Content);

            IReadOnlyList<ManuscriptImportScene> read = ScrivenerManuscriptReader.Read(root, ScrivenerImportScope.Manuscript);

            // Titles and texts are compared as pairs in order, so the two-line Arrival text must
            // come back with its line break intact.
            Assert.Equal(source.Select(scene => (scene.Title, scene.Text)), read.Select(scene => (scene.Title, scene.Text)));
            Assert.Equal(["Part Two"], read[1].LibraryFolderPath.Select(folder => folder.Title));
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }

    /// <summary>
    /// Manuscript scope returns only the text in the draft folder, All adds the research text, and
    /// the trashed item appears in neither.
    /// </summary>
    [Theory]
    [InlineData(ScrivenerImportScope.Manuscript, new[] { "Chapter" })]
    [InlineData(ScrivenerImportScope.All, new[] { "Chapter", "Sources" })]
    public void ScrivenerProjectBinderGivesItsTextsInScope(ScrivenerImportScope scope, string[] titles)
    {
        string root = Path.Combine(Path.GetTempPath(), $"elvoro-{Guid.NewGuid():N}.scriv");
        try
        {
            Directory.CreateDirectory(root);
            File.WriteAllText(Path.Combine(root, "Novel.scrivx"), """
                <ScrivenerProject><Binder>
                  <BinderItem UUID="11111111-1111-1111-1111-111111111111" Type="DraftFolder"><Title>Draft</Title><Children>
                    <BinderItem UUID="22222222-2222-2222-2222-222222222222" Type="Text"><Title>Chapter</Title></BinderItem>
                  </Children></BinderItem>
                  <BinderItem UUID="33333333-3333-3333-3333-333333333333" Type="ResearchFolder"><Title>Research</Title><Children>
                    <BinderItem UUID="44444444-4444-4444-4444-444444444444" Type="Text"><Title>Sources</Title></BinderItem>
                  </Children></BinderItem>
                  <BinderItem UUID="55555555-5555-5555-5555-555555555555" Type="TrashFolder"><Title>Trash</Title><Children>
                    <BinderItem UUID="66666666-6666-6666-6666-666666666666" Type="Text"><Title>Gone</Title></BinderItem>
                  </Children></BinderItem>
                </Binder></ScrivenerProject>
                """);
            // Content is found by the binder item's UUID, under Files/Data/<uuid>/content.rtf.
            WriteContent(root, "22222222-2222-2222-2222-222222222222",
                "{\\rtf1\\ansi\\ansicpg1252{\\fonttbl\\f0 Cochin;}\\f0 Caf\\'e9 at dusk\\par It\\uc0\\u8217 s late.\\\nEnd.}");
            WriteContent(root, "44444444-4444-4444-4444-444444444444", "{\\rtf1 Notes on sources.}");
            WriteContent(root, "66666666-6666-6666-6666-666666666666", "{\\rtf1 Deleted.}");

            IReadOnlyList<ManuscriptImportScene> read = ScrivenerManuscriptReader.Read(root, scope);

            Assert.Equal(titles, read.Select(scene => scene.Title));
            // The expected text shows that the reader drops the font table, turns the escaped and
            // Unicode characters into the characters themselves, and makes both \par and the
            // backslash before a newline into line breaks.
            Assert.Equal("Café at dusk\nIt’s late.\nEnd.", read[0].Text);
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }

    [Fact]
    public void MalformedBinderIsRefusedWithTheProjectName()
    {
        string root = Path.Combine(Path.GetTempPath(), $"elvoro-broken-{Guid.NewGuid():N}.scriv");
        try
        {
            Directory.CreateDirectory(root);
            // The project file stops after its opening tags, so it is not well-formed XML.
            File.WriteAllText(Path.Combine(root, "Broken.scrivx"), "<ScrivenerProject><Binder>");

            var failure = Assert.Throws<ScrivenerImportException>(
                () => ScrivenerManuscriptReader.Read(root, ScrivenerImportScope.All));
            // SourcePath holds only the directory's name, not its full path.
            Assert.Equal(Path.GetFileName(root), failure.SourcePath);
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }

    private static void WriteContent(string root, string uuid, string rtf)
    {
        string folder = Path.Combine(root, "Files", "Data", uuid);
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "content.rtf"), rtf);
    }
}
