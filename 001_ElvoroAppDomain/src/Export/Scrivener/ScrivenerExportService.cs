/*
 * Builds a numbered folder tree of .docx files, images and a README for a writing app's filesystem
 * import. CaptureTransfer runs the scene, note and tag steps in order, and they all append to one
 * shared directory list. Scenes go under Manuscript; background notes and tags go under Research.
 * It also collects the available image files. ExportTransfer then compiles each captured scene and
 * research entry into .docx bytes through DocxExportService with forced options, appends the
 * README, and returns a plan with directories, documents and image copies. Every path segment
 * passes through OrderedName, so three-digit sibling prefixes keep the order and names are
 * sanitized for Windows paths.
 */
using System.Text;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.StoryPosition;
using Elvoro.AppDomain.Export.Docx;
using Elvoro.AppDomain.Library.Background;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.TagItems;
using Elvoro.AppDomain.Text.Formatting;
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.GlobalSupport.Structures;

namespace Elvoro.AppDomain.Export.Scrivener;

/// <summary>
/// One research .docx: its relative path and its blocks, which are empty for a blank note or a tag
/// whose traits all lack display text.
/// </summary>
internal sealed record ScrivenerResearchDocumentSnapshot(string RelativePath, IReadOnlyList<ExportSupplementalBlock> Blocks);

/// <summary>Immutable snapshot of a project export.</summary>
public sealed class ScrivenerTransferSnapshot
{
    /// <summary>
    /// Only code in the same assembly can build a snapshot; callers obtain one from
    /// CaptureTransfer.
    /// </summary>
    internal ScrivenerTransferSnapshot(
        IReadOnlyList<string> directories,
        IReadOnlyList<ScrivenerSceneDocumentSnapshot> scenes,
        IReadOnlyList<ScrivenerResearchDocumentSnapshot> research,
        IReadOnlyList<ScrivenerTransferImage> images)
    {
        Directories = directories;
        Scenes = scenes;
        Research = research;
        Images = images;
    }

    internal IReadOnlyList<string> Directories { get; }
    internal IReadOnlyList<ScrivenerSceneDocumentSnapshot> Scenes { get; }
    internal IReadOnlyList<ScrivenerResearchDocumentSnapshot> Research { get; }
    internal IReadOnlyList<ScrivenerTransferImage> Images { get; }
}

/// <summary>Exports a Elvoro project as a portable Scrivener-importable folder tree.</summary>
public sealed class ScrivenerExportService
{
    private LibraryManager _library;
    private const string ManuscriptRoot = "Manuscript";
    private const string ResearchRoot = "Research";
    private const string NotesRoot = "Research/Background Notes";
    /// <summary>
    /// Notes, tags and images roots are nested under ResearchRoot, which is listed before them so
    /// each parent precedes its children.
    /// </summary>
    private const string TagsRoot = "Research/Tags";
    private const string ImagesRoot = "Research/Images";
    /// <summary>
    /// Written verbatim as README.txt at the top of the transfer.
    /// </summary>
    private const string Instructions = """
        SCRIVENER TRANSFER

        1. Create or open a Scrivener project.
        2. Drag the Manuscript folder into Scrivener's Draft or Manuscript section.
        3. Drag the contents of the Research folder into Scrivener's Research section.
        4. Compile the imported Manuscript folder normally.

        The numbered prefixes preserve Binder order during filesystem import. Each scene, note, and tag is an
        independent formatted Word document. Elvoro has not generated or modified a .scriv project.
        """;
    private readonly DocxExportService _docxExportService;

    public ScrivenerExportService(LibraryManager library)
    {
        _library = library;
        _docxExportService = new DocxExportService(_library);
    }
    public ScrivenerTransferSnapshot CaptureTransfer(ExportOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Every directory appended later follows its parent in this list, because folders are
        // recorded before their contents are visited.
        List<string> directories = [ManuscriptRoot, ResearchRoot, NotesRoot, TagsRoot, ImagesRoot];
        IReadOnlyList<ScrivenerSceneDocumentSnapshot> scenes = CaptureScenes(directories, options);
        List<ScrivenerResearchDocumentSnapshot> research = [];
        // Notes and tags share one research list, with all notes before all tags.
        CaptureNoteItems(_library.BackgroundNoteRoot.Items.Items, NotesRoot, directories, research);
        CaptureTagItems(_library.Tags.Items, TagsRoot, directories, research);
        return new ScrivenerTransferSnapshot(directories, scenes, research, CaptureImages());
    }
    public ScrivenerTransferPlan ExportTransfer(ScrivenerTransferSnapshot snapshot, ExportOptions options)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(options);
        // Scenes are forced to full manuscript output with break markers off, since each scene
        // compiles into its own document.
        ExportOptions manuscriptOptions = options with
        {
            Detail = ExportDetail.Full,
            DocumentProfile = ExportDocumentProfile.Manuscript,
            InsertManuscriptSceneBreaks = false
        };
        // Derived from manuscriptOptions, so research keeps Full detail and no breaks but switches
        // to the planning profile without a first-line indent.
        ExportOptions researchOptions = manuscriptOptions with
        {
            DocumentProfile = ExportDocumentProfile.PlanningPacket,
            DocumentFirstLineIndent = false
        };
        List<ScrivenerTransferDocument> documents = snapshot.Scenes
            .Select(scene => new ScrivenerTransferDocument(
                scene.RelativePath,
                _docxExportService.CompileScene(scene.Scene, manuscriptOptions)))
            .Concat(snapshot.Research.Select(document => new ScrivenerTransferDocument(
                document.RelativePath,
                _docxExportService.CompileSupplementalDocument(document.Blocks, researchOptions))))
            .Append(new ScrivenerTransferDocument("README.txt", Encoding.UTF8.GetBytes(Instructions)))
            .ToList();
        return new ScrivenerTransferPlan(snapshot.Directories, documents, snapshot.Images);
    }

    private IReadOnlyList<ScrivenerSceneDocumentSnapshot> CaptureScenes(ICollection<string> directories, ExportOptions options)
    {
        List<ScrivenerSceneDocumentSnapshot> scenes = [];
        // Maps each folder id to its relative directory as folders are visited; a child looks up
        // its parent here, so a parent must be visited first or the lookup throws, and a repeated
        // folder id makes Add throw.
        Dictionary<Guid, string> pathsByFolderId = [];
        foreach (SceneTreeVisit visit in SceneTreeTraversal.Traverse(_library.StoryScenePosition, options.FolderScope))
        {
            if (visit.Scene is { } scene)
            {
                // Filtered scenes keep their original visit.Index, so prefixes can skip numbers:
                // with three sibling scenes and the second excluded, the files are "001 …" and
                // "003 …".
                if (options.OnScreenOnly && !scene.OnScreen) continue;
                if (options.RequiredSceneDataIds is { } included && !included.Contains(scene.Id.Value)) continue;
                // Depth-0 scenes sit directly in Manuscript; deeper scenes go into the directory
                // of their folder.
                string parent = visit.Depth == 0 ? ManuscriptRoot : pathsByFolderId[visit.Folder!.Id.Value];
                scenes.Add(new ScrivenerSceneDocumentSnapshot(
                    Combine(parent, OrderedName(visit.Index, scene.Title) + ".docx"),
                    ExportSceneSnapshot.Capture(scene, _library)));
            }
            else if (visit.Depth != 0)
            {
                string path = Combine(visit.Depth == 1 ? ManuscriptRoot : pathsByFolderId[visit.Parent!.Id.Value],
                    OrderedName(visit.Index, visit.Folder!.Name));
                pathsByFolderId.Add(visit.Folder.Id.Value, path);
                directories.Add(path);
            }
        }
        return scenes;
    }

    private static void CaptureNoteItems(
        IReadOnlyList<IBackgroundNoteExplore> items,
        string parentPath,
        ICollection<string> directories,
        ICollection<ScrivenerResearchDocumentSnapshot> documents)
    {
        // The index counts all siblings, folders and notes alike, so both share one numbering
        // sequence.
        for (int index = 0; index < items.Count; index++)
        {
            switch (items[index])
            {
                case BackgroundNoteFolder folder:
                    string path = Combine(parentPath, OrderedName(index, folder.Name));
                    directories.Add(path);
                    CaptureNoteItems(folder.Items.Items, path, directories, documents);
                    break;
                case BackgroundNote note:
                    // A blank note still yields a document, just with no blocks.
                    IReadOnlyList<ExportSupplementalBlock> blocks = string.IsNullOrWhiteSpace(note.Draft.Text)
                        ? []
                        : [new ExportSupplementalBlock(ExportSupplementalBlockKind.Prose, note.Draft.Text, 0,
                            FormatSpanConverter.ToRuns(note.Draft.Formats.Items),
                            ExportSupplementalContent.CaptureComments(note.Draft.Comments.Items))];
                    documents.Add(new ScrivenerResearchDocumentSnapshot(
                        Combine(parentPath, OrderedName(index, note.Title) + ".docx"), blocks));
                    break;
            }
        }
    }

    /// <summary>
    /// Entry overload for the top-level tag folders: each one gets a numbered directory, then its
    /// contents are walked.
    /// </summary>
    private static void CaptureTagItems(
        IReadOnlyList<Library.Tags.TagManager.TagFolder> folders, string parentPath,
        ICollection<string> directories, ICollection<ScrivenerResearchDocumentSnapshot> documents)
    {
        for (int index = 0; index < folders.Count; index++)
        {
            Library.Tags.TagManager.TagFolder folder = folders[index];
            string path = Combine(parentPath, OrderedName(index, folder.Name));
            directories.Add(path);
            CaptureTagItems(folder.Items.Items, path, directories, documents);
        }
    }

    private static void CaptureTagItems(
        IReadOnlyList<ITagExplore> items, string parentPath,
        ICollection<string> directories, ICollection<ScrivenerResearchDocumentSnapshot> documents)
    {
        for (int index = 0; index < items.Count; index++)
        {
            // Items that are neither a folder nor a tag are skipped, but they still use up an
            // index.
            switch (items[index])
            {
                case Library.Tags.TagManager.TagFolder folder:
                    string path = Combine(parentPath, OrderedName(index, folder.Name));
                    directories.Add(path);
                    CaptureTagItems(folder.Items.Items, path, directories, documents);
                    break;
                case BaseTag tag:
                    documents.Add(new ScrivenerResearchDocumentSnapshot(
                        Combine(parentPath, OrderedName(index, tag.Name) + ".docx"), CaptureTagBlocks(tag)));
                    break;
            }
        }
    }

    private static IReadOnlyList<ExportSupplementalBlock> CaptureTagBlocks(BaseTag tag)
    {
        List<ExportSupplementalBlock> blocks = [];
        // Traits with blank display text are dropped; each kept trait yields a label block with
        // its name followed by a prose block with its formatted text.
        foreach (Trait trait in tag.TraitFolder.GetAllTraits().Where(trait => !string.IsNullOrWhiteSpace(trait.DisplayText)))
        {
            blocks.Add(new ExportSupplementalBlock(ExportSupplementalBlockKind.Label, trait.Name));
            blocks.Add(new ExportSupplementalBlock(ExportSupplementalBlockKind.Prose, trait.DisplayText, 0,
                FormatSpanConverter.ToRuns(trait.Formats.Items)));
        }
        return blocks;
    }

    private IReadOnlyList<ScrivenerTransferImage> CaptureImages()
    {
        List<ScrivenerTransferImage> images = [];
        HashSet<string> targetNames = new(StringComparer.OrdinalIgnoreCase);
        // Only available assets with a local path are copied, all into one flat Images directory.
        foreach (ImageAsset asset in _library.GetAllAssets().Where(asset => asset.IsAvailable && !string.IsNullOrWhiteSpace(asset.LocalPath)))
        {
            string extension = Path.GetExtension(asset.LocalPath);
            // The stem comes from the display label but the extension from the local file, so
            // label "Map.png" over a local ".jpg" gives "Map.jpg".
            string stem = PortableName(Path.GetFileNameWithoutExtension(asset.DisplayLabel));
            string name = stem + extension;
            int duplicate = 2;
            while (!targetNames.Add(name)) name = $"{stem} ({duplicate++}){extension}";
            images.Add(new ScrivenerTransferImage(Combine(ImagesRoot, name), asset.LocalPath));
        }
        return images;
    }

    /// <summary>
    /// The prefix is 1-based and zero-padded to three digits: index 0 with "Act One" gives "001 Act
    /// One"; from index 999 the prefix widens to four digits.
    /// </summary>
    private static string OrderedName(int siblingIndex, string name) => $"{siblingIndex + 1:D3} {PortableName(name)}";
    /// <summary>
    /// Always joins with a forward slash, whatever the host OS.
    /// </summary>
    private static string Combine(string parent, string child) => parent + "/" + child;

    public static string PortableName(string name)
    {
        // Control characters and the reserved characters <>:"/\|?* become '_', then trailing
        // spaces and dots are removed: " a:b. " becomes "a_b".
        string value = new string(name.Trim()
            .Select(character => character < ' ' || @"<>:""/\|?*".Contains(character) ? '_' : character)
            .ToArray()).TrimEnd(' ', '.');
        // A name that is empty after cleaning falls back to "Untitled".
        if (string.IsNullOrWhiteSpace(value)) return "Untitled";
        // A leading '-' or '.' gets an '_' prefix, so "-x" becomes "_-x".
        if (value[0] is '-' or '.') value = "_" + value;
        return IsReservedWindowsDeviceName(value) ? "_" + value : value;
    }

    private static bool IsReservedWindowsDeviceName(string segment)
    {
        int extension = segment.IndexOf('.');
        // Only the part before the first dot is tested, so "con.txt" counts as reserved too.
        string stem = extension < 0 ? segment : segment[..extension];
        if (stem.Equals("CON", StringComparison.OrdinalIgnoreCase) ||
            stem.Equals("PRN", StringComparison.OrdinalIgnoreCase) ||
            stem.Equals("AUX", StringComparison.OrdinalIgnoreCase) ||
            stem.Equals("NUL", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        // COM and LPT match only when followed by a single digit 1–9: "lpt9" is reserved, but
        // "COM0" and "COM10" are not.
        return stem.Length == 4 &&
            (stem[..3].Equals("COM", StringComparison.OrdinalIgnoreCase) ||
                stem[..3].Equals("LPT", StringComparison.OrdinalIgnoreCase)) &&
            stem[3] is >= '1' and <= '9';
    }
}
