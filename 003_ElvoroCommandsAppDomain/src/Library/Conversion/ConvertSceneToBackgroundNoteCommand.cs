/*
 * Turns a scene into a new background note by running two child commands: one recycles the scene
 * by id, and one adds the built note to the target note folder under the library's note root.
 * Admission looks up the scene, fails if it is gone, and builds the note only once, and
 * PopulateCommands requires that note. A shadow copy clones the library and the recycle bin and
 * finds the target folder again by id. It passes the workspace resolver through unchanged.
 */
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.Background;
using Elvoro.AppDomain.Library.StoryPosition;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Text.Annotations;
using Elvoro.AppDomain.Text.Formatting;
using Elvoro.AppDomain.Workspace;
using Elvoro.Commands.AppDomain.Library.Background;
using Elvoro.Commands.AppDomain.Recycle.Library;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Exceptions;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AppDomain.Workspace.Items.Scenes.Draft;

namespace Elvoro.Commands.AppDomain.Library.Conversion;

/// <summary>
/// Converts an independent scene into a new top-level note in the selected note folder.
/// This intentionally does not preserve reusable scene attachments.
/// </summary>
public sealed class ConvertSceneToBackgroundNoteCommand : GroupCommand
{
    private readonly Func<LibraryManager> _resolveLibrary;
    private readonly Func<BackgroundNoteFolder> _resolveTargetFolder;
    private readonly Func<RecycleBin> _resolveRecycle;
    private readonly Func<IEnumerable<WorkspaceManager>> _resolveWorkspaces;
    private readonly SceneId _sceneId;

    /// <summary>
    /// Built on the first admission and kept for later calls.
    /// </summary>
    [Core.CommandCore.CreationOwned]
    private BackgroundNote? _note;

    public ConvertSceneToBackgroundNoteCommand(
        LibraryManager library,
        BackgroundNoteFolder targetFolder,
        RecycleBin recycle,
        IEnumerable<WorkspaceManager> workspaces,
        SceneData scene)
        : this(() => library, () => targetFolder, () => recycle, () => workspaces, scene.Id)
    {
    }

    public ConvertSceneToBackgroundNoteCommand(
        Func<LibraryManager> resolveLibrary,
        Func<BackgroundNoteFolder> resolveTargetFolder,
        Func<RecycleBin> resolveRecycle,
        Func<IEnumerable<WorkspaceManager>> resolveWorkspaces,
        SceneId sceneId)
    {
        _resolveLibrary = resolveLibrary ?? throw new ArgumentNullException(nameof(resolveLibrary));
        _resolveTargetFolder = resolveTargetFolder ?? throw new ArgumentNullException(nameof(resolveTargetFolder));
        _resolveRecycle = resolveRecycle ?? throw new ArgumentNullException(nameof(resolveRecycle));
        _resolveWorkspaces = resolveWorkspaces ?? throw new ArgumentNullException(nameof(resolveWorkspaces));
        _sceneId = sceneId;
    }

    public override string DisplayLabel => "Convert scene to note";

    public override ChangeSet DescribeChanges() => ChangeSet.Everything;

    protected override void ValidateAdmission()
    {
        base.ValidateAdmission();
        // Returning early keeps the note that was already built. Building it again would call
        // BackgroundNoteId.New() and give it a different id.
        if (_note is not null)
        {
            return;
        }

        var library = _resolveLibrary();
        // The scene is looked up by id in the library at the moment of admission.
        var scene = library.FindSceneData(_sceneId) ?? throw new HighLevelValidateException("The scene is no longer in the Library.");
        _note = ToBackgroundNote(scene);
    }

    protected override bool HasGroupWork() => true;

    protected override void PrepareUndo()
    {
        base.PrepareUndo();
    }

    protected override Command CreateShadowCommand()
    {
        // The folder object belongs to the live library, so only its id is kept and it is looked
        // up again in libraryClone.
        var libraryClone = ConversionShadowClone.Library(_resolveLibrary());
        var targetFolderId = _resolveTargetFolder().Id;
        var recycleClone = _resolveRecycle().CloneShallow();
        return new ConvertSceneToBackgroundNoteCommand(
            () => libraryClone,
            () => libraryClone.FindBackgroundNoteFolder(targetFolderId) ?? throw new HighLevelValidateException("The note destination folder is missing in the shadow."),
            () => recycleClone,
            _resolveWorkspaces,
            _sceneId);
    }

    protected override void PopulateCommands()
    {
        var note = _note ?? throw new CommandPreconditionException("Conversion note was not prepared.");

        // The scene is recycled first, and then the note is added. The add command receives
        // HasPersistedNoteReferences as its check for whether the note ids are already in use.
        AddCommand(new RecycleSceneCommand(_resolveLibrary, _resolveRecycle, _sceneId));
        AddCommand(new BackgroundNoteAddFolderCommand(
            () => _resolveLibrary().BackgroundNoteRoot,
            _resolveTargetFolder,
            [note],
            _resolveRecycle,
            HasPersistedNoteReferences));
    }

    /// <summary>
    /// Returns true when BackgroundNoteReferenceScrub counts at least one reference to any of the
    /// ids across the workspaces, the library and the recycle bin.
    /// </summary>
    private bool HasPersistedNoteReferences(IReadOnlyCollection<BackgroundNoteId> noteIds)
        => BackgroundNoteReferenceScrub.CountReferences(_resolveWorkspaces(), _resolveLibrary(), noteIds, _resolveRecycle()) > 0;

    private static BackgroundNote ToBackgroundNote(SceneData scene)
    {
        // Each call creates a fresh note id. The title and text are copied, and Draft is set
        // through a nested object initializer on the new note's existing draft.
        var note = new BackgroundNote(BackgroundNoteId.New(), scene.Title)
        {
            Draft = { Text = scene.Draft.Text }
        };
        // Deep clones keep the note from sharing annotation, format, comment or snapshot items
        // with the scene being recycled.
        note.Draft.Annotations.AddRange(scene.Draft.Annotations.Items.Select(item => item.CloneDeep()).ToList());
        note.Draft.Formats.AddRange(scene.Draft.Formats.Items.Select(item => item.CloneDeep()).ToList());
        note.Draft.Comments.AddRange(scene.Draft.Comments.Items.Select(item => item.CloneDeep()).ToList());
        note.Draft.Snapshots.AddRange(scene.Draft.Snapshots.Items.Select(item => item.CloneDeep()).ToList());
        return note;
    }
}
