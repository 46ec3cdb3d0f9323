/*
 * Adds background notes or note folders into a folder. On undo, it can hand the removed items to a
 * recycle bin instead of dropping them, when any note inside is still referenced by persisted
 * data. Each added item gets one custody command. Execute runs these commands before the base add,
 * and undo runs them after the base removal. PrepareUndo records each item's parent folder and
 * index, which the receipt rows later carry, and it resets a per-item row cache that is built
 * lazily. The internal constructors leave custody empty, so add and undo then behave like the
 * plain base command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.GlobalSupport.Interfaces;
using Elvoro.AppDomain.Library.Background;
using Elvoro.AppDomain.Project;
using Elvoro.Commands.AppDomain.FileExplorer;
using Elvoro.Commands.AppDomain.Recycle;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Lists;
using Elvoro.Core.Structures.Trees;
using Elvoro.Core.Support.Enums;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Library.Background;

public class BackgroundNoteAddFolderCommand : AddFolderCommand<IBackgroundNoteExplore>
{
    private readonly Func<BackgroundNoteFolder> _resolveRoot;
    private readonly Func<BackgroundNoteFolder> _resolveFolder;
    private readonly IReadOnlyList<IBackgroundNoteExplore> _addItems;
    private readonly Func<IReadOnlyCollection<BackgroundNoteId>, bool> _hasPersistedReferences;
    /// <summary>
    /// One custody command per added item, in add order; the list is empty when an internal
    /// constructor is used.
    /// </summary>
    private readonly List<CreationUndoCustodyCommand<IRecyclable>> _custody;
    /// <summary>
    /// Recycle rows keyed by item id; null until first requested after PrepareUndo resets it.
    /// </summary>
    private IReadOnlyDictionary<Guid, IReadOnlyList<IRecyclable>>? _custodyRows;
    /// <summary>
    /// Parent folder id and index of each added item, captured in PrepareUndo and read by
    /// ComposeCustodyRows.
    /// </summary>
    private readonly Dictionary<Guid, (Guid ParentId, int Index)> _pendingPlacements = new();

    public BackgroundNoteAddFolderCommand(Func<BackgroundNoteFolder> resolveRoot, Func<BackgroundNoteFolder> resolveFolder, IReadOnlyList<IBackgroundNoteExplore> addItems, Func<RecycleBin> resolveRecycle, Func<IReadOnlyCollection<BackgroundNoteId>, bool> hasPersistedReferences, int? addIndex = null) : base(resolveRoot, resolveFolder, addItems, addIndex)
    {
        _resolveRoot = resolveRoot;
        _resolveFolder = resolveFolder;
        _addItems = addItems;
        if (resolveRecycle == null) throw new ArgumentNullException(nameof(resolveRecycle));
        if (hasPersistedReferences == null) throw new ArgumentNullException(nameof(hasPersistedReferences));
        _hasPersistedReferences = hasPersistedReferences;
        _custody = BuildCustody(addItems, resolveRecycle, hasPersistedReferences);
    }

    public BackgroundNoteAddFolderCommand(BackgroundNoteFolder root, BackgroundNoteFolder folder, IReadOnlyList<IBackgroundNoteExplore> addItems, RecycleBin recycle, Func<IReadOnlyCollection<BackgroundNoteId>, bool> hasPersistedReferences, int? addIndex = null) : this(() => root, () => folder, addItems, () => recycle, hasPersistedReferences, addIndex)
    {
    }

    internal BackgroundNoteAddFolderCommand(Func<BackgroundNoteFolder> resolveRoot, Func<BackgroundNoteFolder> resolveFolder, IReadOnlyList<IBackgroundNoteExplore> addItems, int? addIndex = null) : base(resolveRoot, resolveFolder, addItems, addIndex)
    {
        _resolveRoot = resolveRoot;
        _resolveFolder = resolveFolder;
        _addItems = addItems;
        _custody = new List<CreationUndoCustodyCommand<IRecyclable>>();
    }

    internal BackgroundNoteAddFolderCommand(BackgroundNoteFolder root, BackgroundNoteFolder folder, IReadOnlyList<IBackgroundNoteExplore> addItems, int? addIndex = null) : this(() => root, () => folder, addItems, addIndex)
    {
    }
    
    /// <summary>
    /// True when at least one custody command reports that its item went to the recycle bin; false
    /// for an empty custody list.
    /// </summary>
    public bool MovedAnyToRecycleBin => _custody.Any(custody => custody.MovedToRecycleBin);

    protected override void DoExecute()
    {
        _resolveFolder().ValidateAdd(_resolveRoot(), _addItems);
        foreach (CreationUndoCustodyCommand<IRecyclable> command in _custody)
            RunCustodyStep(command.Execute);
        base.DoExecute();
    }

    protected override void PrepareUndo()
    {
        base.PrepareUndo();
        // Without custody there is nothing to recycle on undo, so placements and rows are not
        // captured.
        if (_custody.Count == 0)
            return;
        BackgroundNoteFolder resolvedFolder = _resolveFolder();
        _pendingPlacements.Clear();
        _custodyRows = null;
        foreach (IBackgroundNoteExplore added in _addItems)
            _pendingPlacements[added.Id] = (resolvedFolder.Id.Value, resolvedFolder.Items.Items.IndexOfById(added.Id));
        // Rows are built eagerly for referenced items. The first call fills the cache for every
        // added item, so later requests reuse the same receipt ids and timestamps.
        foreach (IBackgroundNoteExplore item in _addItems)
            if (IsStillReferenced(item, _hasPersistedReferences))
                BuildCustodyRows(item);
    }

    protected override void DoUndo()
    {
        base.DoUndo();
        // Custody undo runs only after the base undo, in add order; the first failing step throws
        // and the remaining steps do not run.
        foreach (CreationUndoCustodyCommand<IRecyclable> command in _custody)
            RunCustodyStep(command.Undo);
    }

    private static void RunCustodyStep(Func<CommandResult> step)
    {
        CommandResult result = step();
        if (result.Success)
            return;
        // Invariant errors escalate as invariant failures; any other failure, including one that
        // carries no error, becomes a soft failure.
        if (result.Error?.Type == CommandErrorType.InvariantError)
            throw new ChildCommandInvariantFailException(result);
        throw new ChildCommandSoftFailException(result);
    }

    private List<CreationUndoCustodyCommand<IRecyclable>> BuildCustody(IReadOnlyList<IBackgroundNoteExplore> addItems, Func<RecycleBin> resolveRecycle, Func<IReadOnlyCollection<BackgroundNoteId>, bool> hasPersistedReferences)
    {
        List<CreationUndoCustodyCommand<IRecyclable>> rows = new(addItems.Count);
        // The cast requires every added item to be IRecyclable. The lambdas capture the item, so
        // the reference check and the row builder run later, when custody asks for them.
        foreach (IBackgroundNoteExplore item in addItems)
            rows.Add(new CreationUndoCustodyCommand<IRecyclable>(resolveRecycle, (IRecyclable)item, () => IsStillReferenced(item, hasPersistedReferences), () => BuildCustodyRows(item)));
        return rows;
    }

    /// <summary>
    /// Collects note ids from the item and all nested folders. An item with no notes, such as an
    /// empty folder, is treated as unreferenced without calling the predicate.
    /// </summary>
    private static bool IsStillReferenced(IBackgroundNoteExplore item, Func<IReadOnlyCollection<BackgroundNoteId>, bool> hasPersistedReferences) => EnumerateNotes([item]).Select(note => note.Id).ToList() is { Count: > 0 } ids && hasPersistedReferences(ids);

    private IReadOnlyList<IRecyclable> ComposeCustodyRows(IBackgroundNoteExplore item, Guid receiptId, DateTimeOffset deletedAtUtc)
    {
        (Guid parentId, int index) = _pendingPlacements[item.Id];
        if (item is BackgroundNote note)
            return [note, new RecycledPlacementReceipt(receiptId, note.Id.Value, RecycledItemKind.BackgroundNote, parentId, index, deletedAtUtc, 0, 0)];
        // Anything that is not a note is cast as a folder. Its rows are the folder, its nested
        // folders, its nested notes, and then the receipt last; a folder with 2 subfolders and 3
        // notes gives 7 rows and a receipt note count of 3.
        BackgroundNoteFolder folder = (BackgroundNoteFolder)item;
        List<BackgroundNoteFolder> nestedFolders = folder.GetAllOfType<BackgroundNoteFolder>();
        List<BackgroundNote> nestedNotes = folder.GetAllOfType<BackgroundNote>();
        List<IRecyclable> rows = new(nestedFolders.Count + nestedNotes.Count + 2) { folder };
        rows.AddRange(nestedFolders);
        rows.AddRange(nestedNotes);
        rows.Add(new RecycledPlacementReceipt(receiptId, folder.Id.Value, RecycledItemKind.BackgroundNoteFolder, parentId, index, deletedAtUtc, nestedNotes.Count, 0));
        return rows;
    }
    
    /// <summary>
    /// Rows for every added item are built once per undo, on first request, and cached; each distinct item
    /// gets its own receipt id and one shared-moment timestamp per call, and duplicates by id are
    /// collapsed so ToDictionary cannot throw.
    /// </summary>
    private IReadOnlyList<IRecyclable> BuildCustodyRows(IBackgroundNoteExplore item) => (_custodyRows ??= _addItems.DistinctBy(added => added.Id).ToDictionary(added => added.Id, added => ComposeCustodyRows(added, Guid.NewGuid(), DateTimeOffset.UtcNow)))[item.Id];

    private static IEnumerable<BackgroundNote> EnumerateNotes(IEnumerable<IBackgroundNoteExplore> items)
    {
        foreach (IBackgroundNoteExplore item in items)
            switch (item)
            {
                case BackgroundNote note:
                    yield return note;
                    break;
                case BackgroundNoteFolder folder:
                    // Recursion flattens nested folders depth-first; items that are neither notes
                    // nor folders are skipped.
                    foreach (BackgroundNote nested in EnumerateNotes(folder.Items.Items))
                        yield return nested;
                    break;
            }
    }
}
