/*
 * Turns a background note into a new scene by running two child commands: one recycles the note,
 * and one adds a newly built scene to the target scene folder. Resolution finds the note by id and
 * fails if it is gone. Admission then builds the scene from that note and keeps it, so
 * PopulateCommands needs both checks to have run first, in that order. A shadow copy rebuilds the
 * command against a cloned library, recycle bin and workspaces, and finds the target folder again
 * by id inside the cloned library.
 */
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.Background;
using Elvoro.AppDomain.Library.StoryPosition;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Text.Annotations;
using Elvoro.AppDomain.Text.Formatting;
using Elvoro.AppDomain.Workspace;
using Elvoro.Commands.AppDomain.Library.StoryPosition;
using Elvoro.Commands.AppDomain.Recycle.Library;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Exceptions;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AppDomain.Workspace.Items.Scenes.Draft;
using Elvoro.AppDomain.Workspace.Support.Enums;

namespace Elvoro.Commands.AppDomain.Library.Conversion;

/// <summary>
/// Converts an independent note into a new top-level scene in the selected scene folder.
/// </summary>
public sealed class ConvertBackgroundNoteToSceneCommand : GroupCommand
{
    /// <summary>
    /// These resolvers are passed through to the child commands, which lets the shadow copy point
    /// every step at its own clones.
    /// </summary>
    private readonly Func<LibraryManager> _resolveLibrary;
    private readonly Func<SceneFolder> _resolveTargetFolder;
    private readonly Func<RecycleBin> _resolveRecycle;
    private readonly Func<IEnumerable<WorkspaceManager>> _resolveWorkspaces;
    private readonly BackgroundNoteId _noteId;

    /// <summary>
    /// Set during resolution and read during admission to build the scene.
    /// </summary>
    [Core.CommandCore.CreationOwned]
    private BackgroundNote? _note;

    /// <summary>
    /// Built once during admission and then reused, so repeated admission does not replace it.
    /// </summary>
    [Core.CommandCore.CreationOwned]
    private SceneData? _scene;

    public ConvertBackgroundNoteToSceneCommand(
        LibraryManager library,
        SceneFolder targetFolder,
        RecycleBin recycle,
        BackgroundNote note)
        : this(() => library, () => targetFolder, () => recycle, () => [], note.Id)
    {
    }

    public ConvertBackgroundNoteToSceneCommand(
        Func<LibraryManager> resolveLibrary,
        Func<SceneFolder> resolveTargetFolder,
        Func<RecycleBin> resolveRecycle,
        Func<IEnumerable<WorkspaceManager>> resolveWorkspaces,
        BackgroundNoteId noteId)
    {
        _resolveLibrary = resolveLibrary ?? throw new ArgumentNullException(nameof(resolveLibrary));
        _resolveTargetFolder = resolveTargetFolder ?? throw new ArgumentNullException(nameof(resolveTargetFolder));
        _resolveRecycle = resolveRecycle ?? throw new ArgumentNullException(nameof(resolveRecycle));
        _resolveWorkspaces = resolveWorkspaces ?? throw new ArgumentNullException(nameof(resolveWorkspaces));
        _noteId = noteId;
    }

    public override string DisplayLabel => "Convert note to scene";

    public override ChangeSet DescribeChanges() => ChangeSet.Everything;

    protected override void ValidateResolution()
    {
        base.ValidateResolution();

        var library = _resolveLibrary();
        _note = library.FindBackgroundNote(_noteId) ?? throw new HighLevelValidateException("The note is no longer in the Library.");
        // The result is discarded; the call is made only so that a resolver that throws fails
        // during resolution instead of later. The shadow copy's resolver throws when the folder id
        // is not in the cloned library.
        _ = _resolveTargetFolder();
    }

    protected override void ValidateAdmission()
    {
        base.ValidateAdmission();

        // ValidateResolution must have run first and set the note.
        var note = _note ?? throw new CommandPreconditionException("Conversion note was not prepared.");
        _scene ??= ToScene(note);
    }

    protected override bool HasGroupWork() => true;

    protected override void PrepareUndo()
    {
        base.PrepareUndo();
    }

    protected override Command CreateShadowCommand() => CreateShadow();

    private Command CreateShadow()
    {
        // The library is cloned through ConversionShadowClone, the recycle bin shallowly and each
        // workspace deeply. Only the folder id is kept, because the folder object belongs to the
        // live library.
        var libraryClone = ConversionShadowClone.Library(_resolveLibrary());
        var targetFolderId = _resolveTargetFolder().Id;
        var recycleClone = _resolveRecycle().CloneShallow();
        var workspaceClones = _resolveWorkspaces().Select(workspace => workspace.CloneDeep()).ToList();
        return new ConvertBackgroundNoteToSceneCommand(
            () => libraryClone,
            () => libraryClone.FindSceneFolder(targetFolderId) ?? throw new HighLevelValidateException("The scene destination folder is missing in the shadow."),
            () => recycleClone,
            () => workspaceClones,
            _noteId);
    }

    protected override void PopulateCommands()
    {
        var scene = _scene ?? throw new CommandPreconditionException("Conversion scene was not prepared.");

        // The note is recycled by id first, and then the scene is added. When none of the three
        // scene positions holds the target folder id, First throws. The last argument reports
        // whether any workspace already has scene data with one of the given ids.
        AddCommand(new RecycleBackgroundNoteCommand(_resolveLibrary, _resolveRecycle, [_noteId]));
        // The root is the scene position that holds the target folder, so the add checks that
        // whole tree even when the target is a subfolder.
        AddCommand(new SceneDataAddFolderCommand(
            () => new[] { _resolveLibrary().StoryScenePosition, _resolveLibrary().OffScreenScenePosition, _resolveLibrary().PotentialScenePosition }
                .First(root => root.IsKeyPresent(_resolveTargetFolder().Id.Value)),
            _resolveTargetFolder,
            [scene],
            _resolveRecycle,
            sceneIds => _resolveWorkspaces().Any(workspace => workspace.GetAllSceneData().Any(candidate => sceneIds.Contains(candidate.Id)))));
    }

    /// <summary>
    /// Copies the title and text, and takes deep clones of the annotations, formats, comments and
    /// snapshots, so the scene shares no items with the note being recycled. The status follows the
    /// prose: a note with prose becomes a Draft scene, and one without prose becomes an Outline
    /// scene.
    /// </summary>
    private static SceneData ToScene(BackgroundNote note)
    {
        var scene = new SceneData { Title = note.Title };
        scene.Status = note.Draft.HasProse ? SceneStatus.Draft : SceneStatus.Outline;
        scene.Draft.Text = note.Draft.Text;
        scene.Draft.Annotations.AddRange(note.Draft.Annotations.Items.Select(item => item.CloneDeep()).ToList());
        scene.Draft.Formats.AddRange(note.Draft.Formats.Items.Select(item => item.CloneDeep()).ToList());
        scene.Draft.Comments.AddRange(note.Draft.Comments.Items.Select(item => item.CloneDeep()).ToList());
        scene.Draft.Snapshots.AddRange(note.Draft.Snapshots.Items.Select(item => item.CloneDeep()).ToList());
        return scene;
    }
}
