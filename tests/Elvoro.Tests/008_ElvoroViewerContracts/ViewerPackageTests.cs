/*
 * Tests the viewer artifact contract: JSON round trips, the zip package format and its validation,
 * and reviewed packages that carry reader response sets. PackageBuilder assembles a one-book
 * package from mutable section objects, derives the artifact id from the content with
 * ViewerArtifactIdentity, and zips the result. The broken-package theory alters one piece before
 * Build and expects an InvalidDataException, thrown either while ViewerArtifactArchive opens the
 * package or while ReadEverySection reads it. Response sets carry their own content-derived id,
 * which ViewerReviewedPackageWriter checks along with the artifact id and the targets the review
 * offers.
 */
using System.IO.Compression;
using System.Text;
using Elvoro.Viewer.Contracts;
using Elvoro.Viewer.Contracts.Library;
using Elvoro.Viewer.Contracts.Media;
using Elvoro.Viewer.Contracts.Review;
using Elvoro.Viewer.Contracts.Workspace;
using Xunit;

namespace Elvoro.Tests.Viewer;

public class ViewerPackageTests
{
    /// <summary>
    /// Fixed ids keep the section entry names and the cross-references between scene details,
    /// workspace, documents and review spec the same in every run.
    /// </summary>
    private static readonly Guid BookId = Guid.Parse("6f1c2d3e-0000-4000-8000-000000000001");
    private static readonly Guid SceneId = Guid.Parse("6f1c2d3e-0000-4000-8000-000000000002");
    private static readonly Guid FocusId = Guid.Parse("6f1c2d3e-0000-4000-8000-000000000003");
    private static readonly Guid PlacementId = Guid.Parse("6f1c2d3e-0000-4000-8000-000000000004");
    private static readonly Guid MetricId = Guid.Parse("6f1c2d3e-0000-4000-8000-000000000005");

    [Fact]
    public void ManifestAndWorkspaceSurviveTheContractRoundTrip()
    {
        // The manifest's artifact id is random here, since the JSON round trip does not check
        // identity.
        var manifest = Manifest(Guid.NewGuid(), hasReviewSpec: true);
        var workspace = Workspace() with
        {
            Connectors =
            [
                new WorkspaceViewerConnector(Guid.NewGuid(), FocusId, FocusId, 0, 0, 1, "because", "#112233", null,
                    [new ViewerConsequence(Guid.NewGuid(), [Guid.NewGuid()], 0.5, "it changed")])
            ]
        };

        var manifestJson = ViewerArtifactJson.SerializeManifest(manifest);
        // Property names are camel case in the JSON, and the format version 3 is written as a
        // plain number.
        Assert.Contains("\"viewerFormatVersion\":3", Encoding.UTF8.GetString(manifestJson));
        // strict: true also fails on members present on only one side, so serialisation may
        // neither drop nor add a field.
        Assert.Equivalent(manifest, ViewerArtifactJson.DeserializeManifest(manifestJson), strict: true);
        Assert.Equivalent(workspace, ViewerArtifactJson.DeserializeWorkspace(ViewerArtifactJson.SerializeWorkspace(workspace)), strict: true);
    }

    [Fact]
    public void PackageOpensAndEverySectionReadsBack()
    {
        // An unmodified builder must yield a valid package: every section reads without throwing,
        // and the workspace comes back equal to what was written.
        using var archive = ViewerArtifactArchive.Open(new MemoryStream(new PackageBuilder().Build()));

        ReadEverySection(archive);
        Assert.Equivalent(Workspace(), archive.ReadWorkspace(BookId), strict: true);
        // The manuscript text survives inside the scene-read snapshot section.
        Assert.Equal("Call me.", archive.ReadSceneReadSnapshot(BookId).Documents.Single().Text);
    }

    public static TheoryData<string> BrokenPackages => new()
    {
        "unsupported version", "tampered content", "unexpected entry", "missing section",
        "duplicated scene detail", "focus on a missing lane", "scene without manuscript", "review of an unknown scene",
    };

    [Theory]
    [MemberData(nameof(BrokenPackages))]
    public void BrokenPackageIsRefused(string defect)
    {
        var builder = new PackageBuilder();
        switch (defect)
        {
            // The builder otherwise writes format version 3. Version 2 is refused even though the
            // identity is computed over this altered manifest and still matches.
            case "unsupported version": builder.Manifest = builder.Manifest with { ViewerFormatVersion = 2 }; break;
            // Tamper rewrites the workspace after the identity was computed, so the content and
            // the artifact id disagree.
            case "tampered content": builder.Tamper = true; break;
            // Extra entries are added before hashing, so the id still matches and only the unknown
            // entry name is wrong.
            case "unexpected entry": builder.Extra["notes.txt"] = "hello"u8.ToArray(); break;
            // The workspace entry is removed after hashing, leaving the manifest's section list
            // pointing at a missing entry.
            case "missing section": builder.Omit = ViewerArtifactContract.BookSectionEntryName(BookId, ViewerArtifactContract.WorkspaceFileName); break;
            // The same scene detail appears twice.
            case "duplicated scene detail": builder.SceneDetails = [.. builder.SceneDetails, builder.SceneDetails[0]]; break;
            // The workspace has a single lane at index 0, so a focus on lane 1 refers to nothing.
            case "focus on a missing lane": builder.Workspace = builder.Workspace with { Focuses = [builder.Workspace.Focuses[0] with { LaneIndex = 1 }] }; break;
            // The scene placed in the workspace is left without a manuscript document.
            case "scene without manuscript": builder.Documents = builder.Documents with { Documents = [] }; break;
            case "review of an unknown scene":
                // The review timeline lists a random scene id that no other section contains.
                builder.ReviewSpec = builder.ReviewSpec! with { Timelines = [new ViewerReviewTimelineSpec(Guid.Empty, "All scenes", [Guid.NewGuid()])] };
                break;
        }

        // The refusal may come from opening or from any later read; the test only requires that
        // the package is refused somewhere.
        Assert.Throws<InvalidDataException>(() =>
        {
            using var archive = ViewerArtifactArchive.Open(new MemoryStream(builder.Build()));
            ReadEverySection(archive);
        });
    }

    [Fact]
    public void ReviewedPackageCarriesTheReadersResponseSet()
    {
        var package = new PackageBuilder().Build();
        // The response set must name the package's real artifact id, which exists only after Build
        // has hashed the content.
        var artifactId = ArtifactIdOf(package);
        var responseSet = ResponseSet(artifactId, SceneId, ViewerReaderReaction.LovedIt);

        var reviewed = ViewerReviewedPackageWriter.Write(package, [responseSet], []);

        using var archive = ViewerArtifactArchive.Open(new MemoryStream(reviewed));
        // Adding response sets keeps the original artifact id.
        Assert.Equal(artifactId, archive.Manifest.ArtifactId);
        Assert.Equivalent(responseSet, archive.ReadResponseSets().Single(), strict: true);
    }

    [Theory]
    [InlineData("target not offered")]
    [InlineData("identity not from content")]
    [InlineData("other artifact")]
    public void ResponseSetTheReviewDoesNotOfferIsRefused(string defect)
    {
        var package = new PackageBuilder().Build();
        var artifactId = ArtifactIdOf(package);
        // Each defect changes one thing. The target is one the review spec does not offer, or the
        // artifact id belongs to another package, or the reader name changed after the
        // response-set id was computed from the content.
        var responseSet = defect switch
        {
            "target not offered" => ResponseSet(artifactId, Guid.NewGuid(), ViewerReaderReaction.None),
            "other artifact" => ResponseSet(Guid.NewGuid(), SceneId, ViewerReaderReaction.None),
            _ => ResponseSet(artifactId, SceneId, ViewerReaderReaction.None) with { ReaderName = "Someone else" },
        };

        Assert.Throws<InvalidDataException>(() => ViewerReviewedPackageWriter.Write(package, [responseSet], []));
    }

    [Theory]
    [InlineData("lovedIt", ViewerReaderReaction.LovedIt)]
    [InlineData("feltOff", ViewerReaderReaction.FeltOff)]
    [InlineData("dragging", ViewerReaderReaction.FeltOff)]
    [InlineData("lostTrackOfWho", ViewerReaderReaction.FeltOff)]
    public void ReaderReactionsReadByNameAndRetiredNamesFoldIntoFeltOff(string stored, ViewerReaderReaction expected)
    {
        var set = ResponseSet(Guid.NewGuid(), SceneId, expected);
        var json = Encoding.UTF8.GetString(ViewerArtifactJson.SerializeResponseSet(set));
        // LovedIt is written as lovedIt and every other tested reaction as feltOff. The names
        // dragging and lostTrackOfWho are only ever read, never written.
        var written = "\"reaction\":\"" + (expected == ViewerReaderReaction.LovedIt ? "lovedIt" : "feltOff") + "\"";
        Assert.Contains(written, json);

        // Swaps the written name for the stored one, so each stored name is read from otherwise
        // identical JSON.
        var read = ViewerArtifactJson.DeserializeResponseSet(Encoding.UTF8.GetBytes(json.Replace(written, "\"reaction\":\"" + stored + "\"")));
        Assert.Equal(expected, read.Annotations.Single().Reaction);
    }

    [Theory]
    [InlineData("\"reaction\":\"bored\"")]
    [InlineData("\"reaction\":2")]
    public void UnknownReaderReactionIsRefused(string reaction)
    {
        // Relies on None being written as "none": the replacement must take place, and an unknown
        // name or a number must then be refused.
        var json = Encoding.UTF8.GetString(ViewerArtifactJson.SerializeResponseSet(ResponseSet(Guid.NewGuid(), SceneId, ViewerReaderReaction.None)))
            .Replace("\"reaction\":\"none\"", reaction);

        Assert.Throws<InvalidDataException>(() => ViewerArtifactJson.DeserializeResponseSet(Encoding.UTF8.GetBytes(json)));
    }

    /// <summary>
    /// Reads the shared assets first, then each book's sections, then its cross-section checks, and
    /// finally the response sets. The review spec is read only when the manifest says the book has
    /// one.
    /// </summary>
    private static void ReadEverySection(ViewerArtifactArchive archive)
    {
        archive.ReadAssets();
        foreach (var book in archive.Manifest.Books)
        {
            archive.ReadSceneDetails(book.BookId);
            archive.ReadWorkspace(book.BookId);
            archive.ReadSceneReadSnapshot(book.BookId);
            if (book.HasReviewSpec) archive.ReadReviewSpec(book.BookId);
            archive.ValidateCrossSection(book.BookId);
        }
        archive.ReadResponseSets();
    }

    private static Guid ArtifactIdOf(byte[] package)
    {
        using var archive = ViewerArtifactArchive.Open(new MemoryStream(package));
        return archive.Manifest.ArtifactId;
    }

    private static ViewerResponseSet ResponseSet(Guid artifactId, Guid targetId, ViewerReaderReaction reaction)
    {
        // The level name and target id must match a target the review spec offers; the builder
        // offers SceneId at level "scene".
        var target = new ViewerResponseTargetKey(Guid.Empty, "scene", targetId);
        // Non-ASCII characters in the reader name and the comment check that text survives UTF-8
        // encoding.
        var set = new ViewerResponseSet(
            2, Guid.Empty, artifactId, BookId, "Ada Ø",
            [new ViewerTargetResponse(target, [new ViewerMetricAnswer(MetricId, 7.25)], "Gripping — «really».", 42)],
            [],
            [new ViewerReaderAnnotation(Guid.NewGuid(), SceneId, 0, 4, "Call", "Nice start", reaction)]);
        // The id is computed while ResponseSetId is still Guid.Empty and then filled in, so
        // changing any field afterwards makes the id disagree with the content.
        set = set with { ResponseSetId = ViewerArtifactIdentity.ComputeResponseSetId(set) };
        return set;
    }

    /// <summary>
    /// Lists the four per-book section files and one book; the book's HasReviewSpec decides whether
    /// ReadEverySection reads a review spec.
    /// </summary>
    private static ViewerArtifactManifest Manifest(Guid artifactId, bool hasReviewSpec) => new(
        3,
        artifactId,
        "Story",
        [
            new ViewerArtifactSection(ViewerArtifactContract.SceneDetailsFileName, 1),
            new ViewerArtifactSection(ViewerArtifactContract.WorkspaceFileName, 2),
            new ViewerArtifactSection(ViewerArtifactContract.DocumentsFileName, 1),
            new ViewerArtifactSection(ViewerArtifactContract.AssetsFileName, 1),
        ],
        [],
        [new ViewerArtifactBook(BookId, "Book One", hasReviewSpec)]);

    /// <summary>
    /// One story lane, one focus on it and one scene placement for SceneId. Tamper later rewrites
    /// this snapshot's TimelineEnd.
    /// </summary>
    private static WorkspaceViewerSnapshot Workspace() => new(
        FocusId,
        10,
        [new WorkspaceViewerLane(WorkspaceViewerArea.Story, 0, 10)],
        [new WorkspaceViewerFocus(FocusId, WorkspaceViewerArea.Story, 0, 0, 10, false, null, "Main line", "#aabbcc")],
        [new WorkspaceViewerScene(PlacementId, SceneId, FocusId, WorkspaceViewerArea.Story, 0, 4, null, true)],
        [],
        [],
        [],
        false);

    /// <summary>Lays out a one-book package the way the exporter does, identity included.</summary>
    private sealed class PackageBuilder
    {
        /// <summary>
        /// The fields are public and mutable so each defect case can replace one section before
        /// Build. The manifest starts with an empty id, which Build replaces.
        /// </summary>
        public ViewerArtifactManifest Manifest = ViewerPackageTests.Manifest(Guid.Empty, hasReviewSpec: true);
        public ViewerSceneDetail[] SceneDetails = [new ViewerSceneDetail(SceneId, "Opening", "The first scene.")];
        public WorkspaceViewerSnapshot Workspace = ViewerPackageTests.Workspace();
        /// <summary>
        /// One manuscript document for SceneId, with a document id built from the scene id and an
        /// italic run over the four characters of "Call".
        /// </summary>
        public ViewerSceneReadSnapshot Documents = new(
            [new ViewerFormattedDocument($"scene/{SceneId:D}/manuscript", SceneId, ViewerDocumentKind.Manuscript, 0, "Manuscript", "Call me.",
                [new ViewerFormatRun(ViewerFormatKind.Italic, 0, 4, 0, "")], [], null)],
            [new ViewerSceneReadMetadata(SceneId, null, true, ViewerSceneStatus.Draft, "", [], [])],
            [], [], []);
        /// <summary>
        /// Nullable, so a package without a review spec can also be built. When set, it offers one
        /// timeline, one scene-level target for SceneId and one metric.
        /// </summary>
        public ViewerReviewSpec? ReviewSpec = new ViewerReviewSpec(
            [new ViewerReviewTimelineSpec(Guid.Empty, "All scenes", [SceneId])],
            [new ViewerReviewTargetLevelSpec("scene", "Scene", [new ViewerReviewTargetSpec(SceneId, ViewerReviewTargetKind.Scene, "Opening", "", [SceneId])])],
            [new ViewerReviewMetricSpec(MetricId, "Tension", 0, 10, false)],
            [],
            true);
        public Dictionary<string, byte[]> Extra = new();
        /// <summary>
        /// Entry name to drop after hashing; null keeps every entry.
        /// </summary>
        public string? Omit;
        public bool Tamper;

        public byte[] Build()
        {
            // Assets sit at the top level under their file name, while the other sections get a
            // per-book prefix through Book.
            var entries = new Dictionary<string, byte[]>
            {
                [ViewerArtifactContract.AssetsFileName] = ViewerArtifactJson.SerializeAssets(new ViewerAssetInventory([])),
                [Book(ViewerArtifactContract.SceneDetailsFileName)] = ViewerArtifactJson.SerializeSceneDetails(SceneDetails),
                [Book(ViewerArtifactContract.WorkspaceFileName)] = ViewerArtifactJson.SerializeWorkspace(Workspace),
                [Book(ViewerArtifactContract.DocumentsFileName)] = ViewerArtifactJson.SerializeSceneReadSnapshot(Documents),
            };
            if (ReviewSpec is not null)
                entries[Book(ViewerArtifactContract.ReviewSpecFileName)] = ViewerArtifactJson.SerializeReviewSpec(ReviewSpec);
            // Extra entries can overwrite generated ones, and they are part of the hashed content.
            foreach (var (name, content) in Extra)
                entries[name] = content;

            // The id is computed over every entry plus a manifest whose ArtifactId is empty,
            // because the id cannot be inside the bytes it is computed from. The manifest carrying
            // the id is written afterwards.
            var unsigned = Manifest with { ArtifactId = Guid.Empty };
            var identity = ViewerArtifactIdentity.ComputeArtifactId(entries
                .Select(pair => new ViewerArtifactEntry(pair.Key, pair.Value))
                .Append(new ViewerArtifactEntry(ViewerArtifactContract.ManifestFileName, ViewerArtifactJson.SerializeManifest(unsigned))));
            entries[ViewerArtifactContract.ManifestFileName] = ViewerArtifactJson.SerializeManifest(Manifest with { ArtifactId = identity });
            // Tamper and Omit act after hashing, so they model changes made to a package after it
            // was built.
            if (Tamper)
                entries[Book(ViewerArtifactContract.WorkspaceFileName)] = ViewerArtifactJson.SerializeWorkspace(Workspace with { TimelineEnd = 11 });
            if (Omit is not null)
                entries.Remove(Omit);

            using var stream = new MemoryStream();
            // leaveOpen keeps the MemoryStream usable after the archive is disposed. Disposing the
            // archive writes the zip's central directory, so ToArray must come after this block.
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
            {
                foreach (var (name, content) in entries)
                {
                    using var entry = zip.CreateEntry(name).Open();
                    entry.Write(content);
                }
            }
            return stream.ToArray();
        }

        private static string Book(string fileName) => ViewerArtifactContract.BookSectionEntryName(BookId, fileName);
    }
}
