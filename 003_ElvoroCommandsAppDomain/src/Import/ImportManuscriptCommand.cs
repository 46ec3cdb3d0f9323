/*
 * Appends manuscript scenes to the Background Notes root as new notes, rebuilding each scene's
 * source folder path as nested note folders. The constructor rejects other destinations and empty
 * or null-containing input. PopulateCommands builds the note tree once and caches it in
 * _noteItems. It then hands that tree to a single BackgroundNoteAddFolderCommand aimed at the
 * library root. BuildImport walks the scenes in order. CreateNote turns each scene into a note
 * with text, formats and comments, and AddToHierarchy places the note under shared, uniquely named
 * folders.
 */
using Elvoro.AppDomain.Import;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.Background;
using Elvoro.AppDomain.Project;
using Elvoro.Commands.AppDomain.Library.Background;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;
using Elvoro.Core.Text;
using Elvoro.VisualCore.Text;
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.Text.Formatting;
using Elvoro.AppDomain.Workspace.Items.Scenes.Draft;

namespace Elvoro.Commands.AppDomain.Import;

/// <summary>Imports a source-order list of manuscript scenes as Background Notes.</summary>
public sealed class ImportManuscriptCommand : GroupCommand
{
    private readonly Func<LibraryManager> _resolveLibrary;
    private readonly Func<RecycleBin> _resolveRecycle;
    private readonly Func<IReadOnlyCollection<BackgroundNoteId>, bool> _hasPersistedReferences;
    private readonly IReadOnlyList<ManuscriptImportScene> _importedScenes;
    private IReadOnlyList<IBackgroundNoteExplore>? _noteItems;

    /// <summary>Imports manuscript scenes into the manager root Notes list.</summary>
    public ImportManuscriptCommand(
        Func<LibraryManager> resolveLibrary,
        Func<RecycleBin> resolveRecycle,
        Func<IReadOnlyCollection<BackgroundNoteId>, bool> hasPersistedReferences,
        IReadOnlyList<ManuscriptImportScene> importedScenes,
        ManuscriptImportDestination destination
    )
    {
        _resolveLibrary = resolveLibrary;
        // Only these two arguments are null-checked; the library resolver and the reference
        // predicate are stored as given.
        _resolveRecycle = resolveRecycle ?? throw new ArgumentNullException(nameof(resolveRecycle));
        _hasPersistedReferences = hasPersistedReferences;
        _importedScenes = importedScenes ?? throw new ArgumentNullException(nameof(importedScenes));

        if (destination != ManuscriptImportDestination.Notes)
            throw new ArgumentOutOfRangeException(
                nameof(destination),
                destination,
                "Append import only supports Background Notes; workspace scenes replace the active project."
            );

        // Rejecting empty lists and null entries here lets BuildImport index and read every scene
        // without further checks.
        if (importedScenes.Count == 0 || importedScenes.Any(scene => scene is null))
            throw new ArgumentException("An import must contain at least one valid entry.", nameof(importedScenes));
    }

    public override string DisplayLabel => "Import manuscript to Notes";

    protected override Command CreateShadowCommand()
    {
        LibraryManager libraryClone = _resolveLibrary().CloneShallow();
        RecycleBin recycleClone = _resolveRecycle().CloneShallow();
        // The shadow gets shallow clones and a reference check that always answers false, and
        // starts with no cached notes, so it builds its own note objects.
        return new ImportManuscriptCommand(
            () => libraryClone,
            () => recycleClone,
            _ => false,
            _importedScenes,
            ManuscriptImportDestination.Notes
        );
    }

    protected override void PrepareUndo()
    {
        base.PrepareUndo();
    }

    protected override void PopulateCommands()
    {
        LibraryManager library = _resolveLibrary();
        IReadOnlyList<IBackgroundNoteExplore> noteItems =
            _noteItems ??= BuildImport(_importedScenes, library);

        // Append to the root Notes folder.
        BackgroundNoteFolder destinationFolder = library.BackgroundNoteRoot;
        // The root folder is passed as both the root and the target folder of the add.
        AddCommand(new BackgroundNoteAddFolderCommand(destinationFolder, destinationFolder, noteItems, _resolveRecycle(), _hasPersistedReferences));
    }

    private static IReadOnlyList<IBackgroundNoteExplore> BuildImport(
        IReadOnlyList<ManuscriptImportScene> importedScenes,
        LibraryManager library
    )
    {
        var topLevelItems = new List<IBackgroundNoteExplore>();

        // Source identifiers may repeat across selected workspace files, so combine them per import.
        var foldersBySourceId = new Dictionary<Guid, BackgroundNoteFolder>();
        // Guid.Empty stands for the destination root, seeded with the root's existing item names
        // compared case-insensitively so new top-level folders avoid them. Nested folders are
        // always new, so their sets start empty.
        var siblingNamesByParent = new Dictionary<Guid, HashSet<string>>
        {
            [Guid.Empty] = new(
                library.BackgroundNoteRoot.Items.Items.Select(item => item.Name),
                StringComparer.OrdinalIgnoreCase
            ),
        };

        for (int q = 0; q < importedScenes.Count; q++)
        {
            ManuscriptImportScene source = importedScenes[q];
            // The zero-based index feeds the fallback title, so an untitled third scene (q = 2)
            // becomes "Note 3".
            BackgroundNote note = CreateNote(source, q);
            AddToHierarchy(topLevelItems, foldersBySourceId, siblingNamesByParent, source.LibraryFolderPath, note);
        }

        return topLevelItems;
    }

    private static BackgroundNote CreateNote(ManuscriptImportScene source, int index)
    {
        var note = new BackgroundNote
        {
            Title = string.IsNullOrWhiteSpace(source.Title) ? $"Note {index + 1}" : source.Title.Trim()
        };
        // Format runs and comment ranges are measured against this text alone; the notes appended
        // after it lie outside every range.
        string manuscriptText = source.Text ?? string.Empty;

        // Source notes follow the manuscript text.
        note.Draft.Text = CombineNotes(manuscriptText, source.Notes ?? string.Empty);
        foreach (FormatRun run in FormatRangeMath.Normalize(source.FormatRuns ?? [], manuscriptText))
        {
            FormatSpan span = FormatSpanConverter.ToSpan(run)
                .WithBirthSequence(note.Draft.NextBirthSequence());
            note.Draft.Formats.Add(span);
        }

        foreach (ManuscriptImportComment comment in source.Comments ?? [])
        {
            // For text of length 10, Start 8 and Length 5 clamp to start 8, length 2. Start 12
            // clamps to start 10, length 0, and that comment is dropped.
            int start = Math.Clamp(comment.Start, 0, manuscriptText.Length);
            int length = Math.Clamp(comment.Length, 0, manuscriptText.Length - start);
            if (length == 0)
                continue;

            note.Draft.Comments.Add(new DraftComment(
                DraftCommentId.New(),
                comment.Body ?? string.Empty,
                comment.Author ?? string.Empty,
                comment.CreatedAt?.ToUniversalTime() ?? DateTime.UnixEpoch,
                resolved: false,
                start,
                length,
                note.Draft.NextBirthSequence()
            ));
        }

        return note;
    }

    private static void AddToHierarchy(
        List<IBackgroundNoteExplore> topLevelItems,
        Dictionary<Guid, BackgroundNoteFolder> foldersBySourceId,
        Dictionary<Guid, HashSet<string>> siblingNamesByParent,
        IReadOnlyList<ManuscriptImportFolder> folderPath,
        BackgroundNote note
    )
    {
        BackgroundNoteFolder? parentFolder = null;
        Guid parentSourceId = Guid.Empty;

        // An empty path skips the loop and leaves parentFolder null, so the note lands at the top
        // level.
        foreach (ManuscriptImportFolder sourceFolder in folderPath)
        {
            // A folder already created for this identifier is reused. Scenes from different files
            // that share a source folder therefore end up in one folder.
            if (!foldersBySourceId.TryGetValue(sourceFolder.SourceIdentifier, out BackgroundNoteFolder? folder))
            {
                // Used names are tracked per parent identifier, so uniqueness only applies among
                // siblings.
                if (!siblingNamesByParent.TryGetValue(parentSourceId, out HashSet<string>? usedNames))
                {
                    usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    siblingNamesByParent[parentSourceId] = usedNames;
                }

                folder = new BackgroundNoteFolder(UniqueLibraryName(sourceFolder.Title, usedNames));
                foldersBySourceId.Add(sourceFolder.SourceIdentifier, folder);
                // TryAdd keeps any set already registered under this identifier instead of
                // replacing it.
                siblingNamesByParent.TryAdd(sourceFolder.SourceIdentifier, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
                if (parentFolder is null)
                    topLevelItems.Add(folder);
                else
                    parentFolder.Items.Add(folder);
            }

            // The folder becomes the parent for the next path segment and, after the loop, the
            // note's container.
            parentFolder = folder;
            parentSourceId = sourceFolder.SourceIdentifier;
        }

        if (parentFolder is null)
            topLevelItems.Add(note);
        else
            parentFolder.Items.Add(note);
    }

    private static string UniqueLibraryName(string? sourceTitle, HashSet<string> usedNames)
    {
        string baseName = string.IsNullOrWhiteSpace(sourceTitle) ? "Imported folder" : sourceTitle.Trim();
        // HashSet.Add returns false for a name already present (ignoring case) and records the
        // name otherwise. Resolve can use this both to test a candidate and to claim it.
        return Elvoro.AppDomain.GlobalSupport.Naming.UniqueLibraryName.Resolve(baseName, usedNames.Add);
    }

    private static string CombineNotes(string manuscriptText, string sourceNotes)
    {
        // The blank-line separator appears only when both sides have text: "Body" and "Memo" give
        // "Body\n\nMemo", and an empty side returns the other unchanged.
        if (manuscriptText.Length == 0)
            return sourceNotes;
        if (sourceNotes.Length == 0)
            return manuscriptText;
        return manuscriptText + "\n\n" + sourceNotes;
    }
}
