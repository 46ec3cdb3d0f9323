/*
 * Builds a new project from imported manuscript scenes, in one of two layouts chosen by the
 * destination. In both layouts, each scene becomes a 16-unit workspace scene inside one background
 * focus that spans a single lane, and each scene gets its own timestamp. The workspace-scenes path
 * fills a draft with text, formatting and comments, and files each scene into a library folder
 * tree rebuilt from its source folder path. The notes path merges text and notes into the scene
 * notes and files every item in the off-screen library position. Input is validated before any
 * project object is created.
 */
namespace Elvoro.AppDomain.Import;

using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.GlobalSupport.Naming;
using Elvoro.AppDomain.Library.StoryPosition;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Settings;
using Elvoro.AppDomain.Text.Formatting;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.AppDomain.Workspace.Support.Enums;
using Elvoro.Core.Text;

public static class ManuscriptProjectFactory
{
    public static ProjectManager Create(
        IMutationEvents mutationEvents,
        IReadOnlyList<ManuscriptImportScene> importedScenes,
        ManuscriptImportDestination destination = ManuscriptImportDestination.WorkspaceScenes)
    {
        ArgumentNullException.ThrowIfNull(mutationEvents);
        ArgumentNullException.ThrowIfNull(importedScenes);
        if (!Enum.IsDefined(destination))
        {
            throw new ArgumentOutOfRangeException(
                nameof(destination),
                destination,
                "The manuscript import destination is not supported.");
        }
        // An empty list is rejected, so the lane and focus always have a positive length.
        if (importedScenes.Count == 0)
        {
            throw new ArgumentException(
                "A manuscript import must contain at least one non-empty scene.",
                nameof(importedScenes));
        }
        if (importedScenes.Any(scene => scene is null))
        {
            throw new ArgumentException(
                "Imported scenes cannot contain null entries.",
                nameof(importedScenes));
        }

        // Notes imports share the validation above but none of the draft or folder handling below.
        if (destination == ManuscriptImportDestination.Notes)
        {
            return CreateNotesProject(mutationEvents, importedScenes);
        }

        var projectManager = new ProjectManager(mutationEvents);
        var workspace = projectManager.WorkspaceManager;

        // Each imported scene takes one 16-unit segment of a single lane.
        int segmentLength = checked(importedScenes.Count * 16);
        var lane = new Lane(segmentLength);
        // The focus covers the whole lane; for example, 3 scenes give a lane and focus of 48
        // units, with scenes starting at 0, 16 and 32.
        var backgroundFocus = new Focus(0, segmentLength, FocusType.Character, workspace.DefaultPaletteColor)
        {
            Concept = "Manuscript",
        };
        // Folders are keyed by source identifier so scenes that share a path reuse one folder
        // across loop iterations.
        var folders = new Dictionary<Guid, SceneFolder>();
        // Guid.Empty stands for the library root, holding the names already used by top-level
        // folders.
        var siblingNames = new Dictionary<Guid, HashSet<string>>
        {
            [Guid.Empty] = new(StringComparer.OrdinalIgnoreCase),
        };
        for (int sceneIndex = 0; sceneIndex < importedScenes.Count; sceneIndex++)
        {
            var importedScene = importedScenes[sceneIndex];
            string title = ResolveTitle(importedScene.Title, sceneIndex);
            var workspaceScene = new Workspace.Items.Scenes.Presentation.WorkspaceScene(
                checked(sceneIndex * 16),
                16,
                workspace.DefaultPaletteColor);
            var sceneData = workspaceScene.Scene.Data;
            sceneData.Title = title;
            sceneData.Summary = importedScene.Summary ?? string.Empty;
            sceneData.OnScreen = true;
            PopulateDraft(sceneData, importedScene);
            backgroundFocus.Scenes.Add(workspaceScene);
            // Called after the draft is populated, so the scene is fully filled in when it is
            // placed in the library.
            AddToLibraryHierarchy(
                projectManager.LibraryManager.StoryScenePosition,
                folders,
                siblingNames,
                importedScene.LibraryFolderPath,
                sceneData);
            workspace.Timestamps.Add(new Timestamp(
                Elvoro.Core.Ids.TimestampId.New(),
                1,
                workspace.DefaultPaletteColor,
                string.Empty));
        }
        lane.Focuses.Add(backgroundFocus);
        workspace.Lanes.Add(lane);
        workspace.AssignRootFocus(backgroundFocus.Id);
        ProjectManager.SeedBackgroundFocus(workspace);
        return projectManager;
    }

    /// <summary>
    /// Walks the path from outermost to innermost folder, creating only folders not yet seen and
    /// reusing known ones as they are. The scene goes into the deepest folder, or into the root
    /// when the path is empty.
    /// </summary>
    private static void AddToLibraryHierarchy(
        SceneFolder root,
        Dictionary<Guid, SceneFolder> folders,
        Dictionary<Guid, HashSet<string>> siblingNames,
        IReadOnlyList<ManuscriptImportFolder> folderPath,
        SceneData scene)
    {
        SceneFolder? currentFolder = null;
        Guid currentParent = Guid.Empty;
        foreach (var source in folderPath)
        {
            if (!folders.TryGetValue(source.SourceIdentifier, out var folder))
            {
                // Each name set is scoped to one parent, so the same title can appear under
                // different parents.
                if (!siblingNames.TryGetValue(currentParent, out var names))
                {
                    names = new(StringComparer.OrdinalIgnoreCase);
                    siblingNames.Add(currentParent, names);
                }

                // Reserve imported sibling names so folders under one parent stay distinct.
                folder = new(UniqueFolderName(source.Title, names));
                folders.Add(source.SourceIdentifier, folder);
                // Prepares the name set for this folder's future children; TryAdd keeps an
                // existing set intact.
                siblingNames.TryAdd(source.SourceIdentifier, new(StringComparer.OrdinalIgnoreCase));
                if (currentFolder is null)
                {
                    root.Items.Add(folder);
                }
                else
                {
                    currentFolder.Items.Add(folder);
                }
            }

            currentFolder = folder;
            currentParent = source.SourceIdentifier;
        }

        if (currentFolder is null)
        {
            root.Items.Add(scene);
            return;
        }

        currentFolder.Items.Add(scene);
    }

    /// <summary>
    /// HashSet.Add is passed as the callback, so any name it accepts is recorded in the set at the
    /// same time, compared case-insensitively. Blank titles become "Imported folder" before
    /// resolution.
    /// </summary>
    private static string UniqueFolderName(string sourceTitle, HashSet<string> usedNames) =>
        UniqueLibraryName.Resolve(
            string.IsNullOrWhiteSpace(sourceTitle) ? "Imported folder" : sourceTitle.Trim(),
            usedNames.Add);

    private static ProjectManager CreateNotesProject(
        IMutationEvents mutationEvents,
        IReadOnlyList<ManuscriptImportScene> importedScenes)
    {
        var projectManager = new ProjectManager(mutationEvents);
        var workspace = projectManager.WorkspaceManager;

        int segmentLength = checked(importedScenes.Count * 16);
        var lane = new Lane(segmentLength);
        var backgroundFocus = new Focus(0, segmentLength, FocusType.Character, workspace.DefaultPaletteColor)
        {
            Concept = "Imported notes",
        };
        // Uses the same 16-unit layout as the workspace path, but the scene is not marked on
        // screen and gets no draft content.
        for (int sceneIndex = 0; sceneIndex < importedScenes.Count; sceneIndex++)
        {
            var importedScene = importedScenes[sceneIndex];
            var workspaceScene = new Workspace.Items.Scenes.Presentation.WorkspaceScene(
                checked(sceneIndex * 16),
                16,
                workspace.DefaultPaletteColor);
            var noteData = workspaceScene.Scene.Data;
            noteData.Title = ResolveTitle(importedScene.Title, sceneIndex);
            noteData.Summary = importedScene.Summary ?? string.Empty;
            // The manuscript body becomes part of the notes instead of a draft, so formatting runs
            // and comments are not carried over.
            noteData.Notes = CombineNotes(importedScene.Text ?? string.Empty, importedScene.Notes ?? string.Empty);
            backgroundFocus.Scenes.Add(workspaceScene);
            projectManager.LibraryManager.OffScreenScenePosition.Items.Add(noteData);
            workspace.Timestamps.Add(new Timestamp(
                Elvoro.Core.Ids.TimestampId.New(),
                1,
                workspace.DefaultPaletteColor,
                string.Empty));
        }
        lane.Focuses.Add(backgroundFocus);
        workspace.Lanes.Add(lane);
        workspace.AssignRootFocus(backgroundFocus.Id);
        ProjectManager.SeedBackgroundFocus(workspace);
        return projectManager;
    }

    private static void PopulateDraft(SceneData sceneData, ManuscriptImportScene importedScene)
    {
        var text = importedScene.Text ?? string.Empty;
        sceneData.OnScreen = true;
        sceneData.Notes = importedScene.Notes ?? string.Empty;
        sceneData.Status = SceneStatus.Draft;
        sceneData.Draft.Text = text;
        // Runs are normalized against the body text before conversion. Each span draws the next
        // birth sequence, so format spans receive their sequences before any comment does.
        foreach (var run in FormatRangeMath.Normalize(importedScene.FormatRuns ?? [], text))
        {
            var span = FormatSpanConverter.ToSpan(run)
                .WithBirthSequence(sceneData.Draft.NextBirthSequence());
            sceneData.Draft.Formats.Add(span);
        }
        foreach (var importedComment in importedScene.Comments ?? [])
        {
            // Clamp each comment range to the imported body and skip empty ranges.
            int clampedStart = Math.Clamp(importedComment.Start, 0, text.Length);
            int clampedLength = Math.Clamp(
                importedComment.Length, 0, text.Length - clampedStart);
            if (clampedLength == 0)
            {
                continue;
            }

            // A missing creation time falls back to the Unix epoch, and present times are
            // converted to UTC.
            sceneData.Draft.Comments.Add(new Workspace.Items.Scenes.Draft.DraftComment(
                Elvoro.Core.Ids.DraftCommentId.New(),
                importedComment.Body ?? string.Empty,
                importedComment.Author ?? string.Empty,
                importedComment.CreatedAt?.ToUniversalTime() ?? DateTime.UnixEpoch,
                false,
                clampedStart,
                clampedLength,
                sceneData.Draft.NextBirthSequence()));
        }
    }

    /// <summary>
    /// An empty part is dropped instead of leaving a bare separator; "A" and "B" combine to "A", a
    /// blank line, then "B".
    /// </summary>
    private static string CombineNotes(string manuscriptText, string sourceNotes)
    {
        if (manuscriptText.Length == 0)
        {
            return sourceNotes;
        }

        return sourceNotes.Length == 0
            ? manuscriptText
            : manuscriptText + "\n\n" + sourceNotes;
    }

    /// <summary>
    /// Scene numbering is one-based; a blank title at index 0 becomes "Scene 1".
    /// </summary>
    private static string ResolveTitle(string title, int sceneIndex) =>
        !string.IsNullOrWhiteSpace(title)
            ? title.Trim()
            : $"Scene {sceneIndex + 1}";
}
