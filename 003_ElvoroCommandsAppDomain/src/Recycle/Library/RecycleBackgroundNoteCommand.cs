/*
 * Recycles a list of background notes in one grouped command. Resolution requires every id to
 * resolve to a note in the library. PopulateCommands finds each note's containing folder once,
 * builds receipts holding that folder's id and the note's index, adds one folder removal per note,
 * and then adds all notes followed by all receipts to the bin in a single add. PrepareUndo checks
 * that every note and its receipt are still in the bin. The shadow command runs on shallow clones,
 * with each note's parent folder isolated.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Elvoro.AppDomain.GlobalSupport.Interfaces;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.Background;
using Elvoro.Core.Structures.Tracks;
using Elvoro.AppDomain.Project;
using Elvoro.Commands.AppDomain.Library.Background;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Contiguous.Identity;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Lists;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Recycle.Library;

/// <summary>
/// Recycles background notes: each note is removed from its library folder, and the
/// notes are added to the recycle bin together with their placement receipts.
/// </summary>
public class RecycleBackgroundNoteCommand : GroupCommand
{
    private readonly Func<LibraryManager> resolveLibrary;
    private readonly Func<RecycleBin> resolveRecycle;
    private readonly IReadOnlyList<BackgroundNoteId> noteIds;

    public RecycleBackgroundNoteCommand(
        Func<LibraryManager> resolveLibrary,
        Func<RecycleBin> resolveRecycle,
        IReadOnlyList<BackgroundNoteId> noteIds)
    {
        this.resolveLibrary = resolveLibrary;
        this.resolveRecycle = resolveRecycle;
        this.noteIds = noteIds;
    }

    /// <summary>Convenience constructor over already resolved instances.</summary>
    public RecycleBackgroundNoteCommand(
        LibraryManager library,
        RecycleBin recycle,
        IReadOnlyList<BackgroundNote> notes)
        : this(() => library, () => recycle, notes.Select(note => note.Id).ToList())
    {
    }

    protected override Command CreateShadowCommand()
    {
        var libraryClone = resolveLibrary().CloneShallow();
        var recycleClone = resolveRecycle().CloneShallow();
        // Isolation runs once per note, so a folder holding several listed notes is passed to
        // isolation once for each of them; notes with no containing folder are skipped.
        foreach (var noteId in noteIds)
        {
            var parent = libraryClone.FindContainingBackgroundNoteFolder(noteId.Value);
            if (parent is not null)
            {
                RecycleShadowFolderIsolation.IsolateBackgroundNoteFolder(libraryClone, parent.Id);
            }
        }
        return new RecycleBackgroundNoteCommand(
            () => libraryClone, () => recycleClone, noteIds);
    }

    protected override void ValidateResolution()
    {
        base.ValidateResolution();
        resolveRecycle();
        var library = resolveLibrary();
        // Any stops at the first id with no matching note, and a single missing note rejects the
        // whole batch.
        if (noteIds.Any(id => library.FindBackgroundNote(id) is null))
        {
            throw new HighLevelValidateException(
                "Cannot recycle a background note that is not placed in a library folder.");
        }
    }

    protected override void PrepareUndo()
    {
        base.PrepareUndo();
        var recycle = resolveRecycle();
        foreach (var noteId in noteIds)
        {
            if (!recycle.Items.Contains(noteId.Value))
            {
                throw new HighLevelValidateException(
                    "A recycled background note is no longer in the recycle bin.");
            }
            // The local function returns true when no receipt carries this note's id, which is the
            // failing case; with no receipts in the bin at all, it returns true and the check
            // throws.
            bool HasReceipt() => recycle.Items.Items
                .OfType<RecycledPlacementReceipt>()
                .All(receipt => receipt.ItemId != noteId.Value);
            if (HasReceipt())
            {
                throw new HighLevelValidateException(
                    "A background-note placement receipt no longer exists.");
            }
        }
    }

    protected override void PopulateCommands()
    {
        var library = resolveLibrary();
        resolveRecycle();
        var notes = noteIds.Select(id =>
            library.FindBackgroundNote(id)
            ?? throw new HighLevelValidateException(
                "Cannot recycle a background note that is not placed in a library folder.")).ToList();
        // Parents are looked up once and shared by the receipts and the removals; ToDictionary
        // throws ArgumentException if the same note id is listed twice.
        var parents = notes.ToDictionary(
            note => note.Id.Value,
            note => library.FindContainingBackgroundNoteFolder(note.Id.Value));

        // ToList forces the receipts to be built here, before any removal is added, so each index
        // reflects the folder's contents at populate time.
        var receipts = notes.Select(note =>
        {
            var parent = parents[note.Id.Value];
            return new RecycledPlacementReceipt(
                note.Id.Value,
                RecycledItemKind.BackgroundNote,
                parent.Id.Value,
                UniqueListSearch.IndexOfById(parent.Items.Items, note.Id.Value));
        }).ToList();

        foreach (var note in notes)
        {
            var parent = parents[note.Id.Value];
            AddCommand(new BackgroundNoteRemoveFolderCommand(
                () => parent,
                [note.Id.Value]));
        }

        AddCommand(new IdentityAddCommand<IRecyclable>(
            () => resolveRecycle().Items,
            notes.Cast<IRecyclable>().Concat(receipts).ToList()));
    }
}
