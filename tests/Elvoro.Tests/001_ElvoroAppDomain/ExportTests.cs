/*
 * Exports the same two-scene project through the docx, Fountain and markdown export services and
 * checks the text that comes out. The prose of both scenes must appear with the first before the
 * second, and the manuscript profile must insert a "* * *" scene break. Outline detail keeps the
 * scene titles but drops the prose. Each test builds a fresh project, so no state passes between
 * the tests.
 */
using DocumentFormat.OpenXml.Packaging;
using Elvoro.AppDomain.Export;
using Elvoro.AppDomain.Export.Docx;
using Elvoro.AppDomain.Export.Fountain;
using Elvoro.AppDomain.Import;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Settings;
using Xunit;

namespace Elvoro.Tests.Export;

public class ExportTests
{
    private static ProjectManager SmallProject() => ManuscriptProjectFactory.Create(new MutationEvents(),
    [
        new ManuscriptImportScene("Arrival", "She came home at dusk.", []),
        new ManuscriptImportScene("Departure", "He left before dawn.", []),
    ]);

    /// <summary>
    /// Shared options: full detail, OnScreenOnly off, and the manuscript profile with scene breaks.
    /// The outline test derives its options from this record with a with-expression.
    /// </summary>
    private static readonly ExportOptions Manuscript = new(ExportDetail.Full, OnScreenOnly: false,
        DocumentProfile: ExportDocumentProfile.Manuscript, InsertManuscriptSceneBreaks: true);

    [Fact]
    public void WordExportHoldsEveryDraftedSceneInOrder()
    {
        byte[] bytes = new DocxExportService(SmallProject().LibraryManager).Export(Manuscript);

        using var stream = new MemoryStream(bytes);
        using WordprocessingDocument document = WordprocessingDocument.Open(stream, false);
        string text = document.MainDocumentPart!.Document.Body!.InnerText;
        int arrival = text.IndexOf("She came home at dusk.", StringComparison.Ordinal);
        int departure = text.IndexOf("He left before dawn.", StringComparison.Ordinal);
        // IndexOf returns -1 when the text is absent, so arrival >= 0 together with departure >
        // arrival proves that both texts are present and in order. The whole text is passed as the
        // failure message.
        Assert.True(arrival >= 0 && departure > arrival, text);
        Assert.Contains("* * *", text);
    }

    [Fact]
    public void FountainExportHoldsEveryDraftedSceneInOrder()
    {
        string fountain = new FountainExportService(SmallProject().LibraryManager).Export(Manuscript);

        int arrival = fountain.IndexOf("She came home at dusk.", StringComparison.Ordinal);
        int departure = fountain.IndexOf("He left before dawn.", StringComparison.Ordinal);
        Assert.True(arrival >= 0 && departure > arrival, fountain);
    }

    [Fact]
    public void OutlineDetailLeavesTheProseOut()
    {
        string markdown = new ExportService(SmallProject().LibraryManager)
            .Export(Manuscript with { Detail = ExportDetail.Outline, DocumentProfile = ExportDocumentProfile.PlanningPacket });

        Assert.Contains("Arrival", markdown);
        Assert.DoesNotContain("She came home at dusk.", markdown);
    }
}
