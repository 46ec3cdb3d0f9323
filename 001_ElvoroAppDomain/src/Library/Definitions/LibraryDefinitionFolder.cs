/*
 * Keeps a Library definition tree to one family: metrics, markers or outcomes. KindOf maps each
 * item's runtime type to a LibraryDefinitionKind. That mapping is checked against this folder's
 * Kind in two places: for each batch passed to ValidateAdd, and for every item GetAllItems returns
 * when the structure is checked. Both clone methods keep the Id, name, kind and icon.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.Beats;
using Elvoro.AppDomain.FileExplorer.FolderInterfaces;
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.GlobalSupport.Interfaces;
using Elvoro.AppDomain.Metrics;
using Elvoro.AppDomain.Outcomes;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Trees;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.AppDomain.Library.Definitions;

public sealed class LibraryDefinitionFolder
    : ExploreFolder<ILibraryDefinitionExplore, LibraryDefinitionFolderId>, ILibraryDefinitionExplore, IRecyclable
{
    public LibraryDefinitionFolder(
        LibraryDefinitionFolderId id,
        string name,
        IdentityTrack<ILibraryDefinitionExplore>? items,
        LibraryDefinitionKind kind)
        : base(id, name, items)
    {
        // Kind is fixed at construction and has no setter, so a folder cannot switch families.
        Kind = kind;
    }

    public LibraryDefinitionFolder(string name, LibraryDefinitionKind kind)
        : this(LibraryDefinitionFolderId.New(), name, TrackFactory.NewIdentityStack<ILibraryDefinitionExplore>(), kind)
    {
    }

    public LibraryDefinitionKind Kind { get; }

    public override LibraryDefinitionFolder CloneShallow()
    {
        var folder = new LibraryDefinitionFolder(Id, Name, Items.CloneShallow(), Kind);
        CopyIconTo(folder);
        return folder;
    }

    /// <summary>
    /// Every nested definition folder is rebuilt recursively as a new instance. Metric keys,
    /// markers and outcomes are reused as the same references.
    /// </summary>
    public LibraryDefinitionFolder CloneTreeShallowLeaves()
    {
        var items = Items.Items.Select(item =>
            item is LibraryDefinitionFolder folder ? folder.CloneTreeShallowLeaves() : item).ToList();
        var folder = new LibraryDefinitionFolder(Id, Name, TrackFactory.NewIdentityStack<ILibraryDefinitionExplore>(items), Kind);
        CopyIconTo(folder);
        return folder;
    }

    public override void ValidateAdd(ExploreFolder<ILibraryDefinitionExplore>? root, IReadOnlyList<ILibraryDefinitionExplore> items)
    {
        foreach (var item in items)
        {
            // KindOf throws for an unsupported item type before any kind comparison is made.
            // Either way, one bad item rejects the batch.
            if (KindOf(item) != Kind)
            {
                throw new HighLevelValidateException($"{Kind} definition tree cannot contain {KindOf(item)} content.");
            }
        }

        base.ValidateAdd(root, items);
    }

    public override void ThrowInvalidFolderStructure()
    {
        base.ThrowInvalidFolderStructure();
        // This runs after the base structure check. A wrong-family item anywhere in GetAllItems'
        // result fails, not only items in the latest addition.
        if (GetAllItems().Any(item => KindOf((ILibraryDefinitionExplore)item) != Kind))
        {
            throw new HighLevelValidateException($"{Kind} definition tree contains content from another family.");
        }
    }

    /// <summary>
    /// A folder reports its own Kind without looking inside. Example: a Metric folder added under a
    /// Marker folder is rejected as a whole. Any type outside the four cases throws instead of
    /// falling back to a default family.
    /// </summary>
    public static LibraryDefinitionKind KindOf(ILibraryDefinitionExplore item) => item switch
    {
        MetricKey => LibraryDefinitionKind.Metric,
        Marker => LibraryDefinitionKind.Marker,
        Outcome => LibraryDefinitionKind.Outcome,
        LibraryDefinitionFolder folder => folder.Kind,
        _ => throw new HighLevelValidateException("Unsupported Library definition item type '" + item.GetType().Name + "'.")
    };
}
