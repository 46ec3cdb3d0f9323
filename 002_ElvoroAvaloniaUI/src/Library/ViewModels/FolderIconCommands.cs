/*
 * Turns a library tree-node view model into a command that sets a folder icon glyph, sets the icon
 * to an image asset, or clears the icon. Each entry method packs its arguments into a
 * FolderIconChange. Build matches the node type to the manager's lookup for that folder kind, and
 * Make picks the command class for the change kind. Node types that are not recognised yield null
 * instead of a command.
 */
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Library;
using Elvoro.Commands.AppDomain.Library.Folders;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Trees;
using Elvoro.Core.Support.Exceptions;
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Background;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Definitions;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Scenes;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Tags;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Traits;

namespace Elvoro.AvaloniaUI.Library.ViewModels;

/// <summary>
/// Maps a library tree-node view model onto the matching per-source folder-icon
/// command.
/// </summary>
internal static class FolderIconCommands
{
    /// <summary>
    /// Carries only the fields its Kind needs. Make reads Glyph, Weight and ColorHex for Glyph,
    /// AssetId and ResolveAsset for Asset, and nothing for Clear.
    /// </summary>
    private readonly record struct FolderIconChange(
        FolderIconChangeKind Kind,
        string? Glyph = null,
        string? Weight = null,
        string? ColorHex = null,
        Guid? AssetId = null,
        Func<AssetId, ImageAsset>? ResolveAsset = null);

    private enum FolderIconChangeKind
    {
        Glyph,
        Asset,
        Clear
    }

    internal static Command? SetGlyph(
        LibraryManager library,
        LibraryNodeViewModel node,
        string glyph,
        string weight,
        string colorHex)
        => Build(library, node, new FolderIconChange(
            FolderIconChangeKind.Glyph,
            Glyph: glyph,
            Weight: weight,
            ColorHex: colorHex));

    /// <summary>
    /// AssetId is a nullable Guid in the change, but on this path it is always set from the
    /// non-null argument.
    /// </summary>
    internal static Command? SetAsset(
        LibraryManager library,
        LibraryNodeViewModel node,
        Guid assetId,
        Func<AssetId, ImageAsset> resolveAsset)
        => Build(library, node, new FolderIconChange(
            FolderIconChangeKind.Asset,
            AssetId: assetId,
            ResolveAsset: resolveAsset));

    internal static Command? Clear(LibraryManager library, LibraryNodeViewModel node)
        => Build(library, node, new FolderIconChange(FolderIconChangeKind.Clear));

    /// <summary>
    /// Each case passes the folder's Id and the manager's matching lookup, so TId and TItem are
    /// inferred per folder kind. Any other node type gives null.
    /// </summary>
    private static Command? Build(
        LibraryManager library,
        LibraryNodeViewModel node,
        FolderIconChange change)
        => node switch
        {
            TagFolderNodeViewModel n
                => Make(n.Folder.Id, library.FindFolder, change),
            SceneFolderNodeViewModel n
                => Make(n.Folder.Id, library.FindSceneFolder, change),
            BackgroundNoteFolderNodeViewModel n
                => Make(n.Folder.Id, library.FindBackgroundNoteFolder, change),
            TraitKeyFolderNodeViewModel n
                => Make(n.Folder.Id, library.FindTraitKeyFolder, change),
            AssetFolderNodeViewModel n
                => Make(n.Folder.Id, library.FindAssetFolder, change),
            LibraryDefinitionFolderNodeViewModel n
                => Make(n.Folder.Id, library.FindDefinitionFolder, change),
            _ => null
        };

    private static Command Make<TId, TItem>(
        TId folderId,
        Func<TId, ExploreFolder<TItem>?> findFolder,
        FolderIconChange change)
        where TItem : class, IExplore
    {
        // This is not called while the command is being built. It runs whenever the command calls
        // the delegate it was given, and a folder that is missing at that point throws.
        ExploreFolder<TItem> FindOrThrow()
            => findFolder(folderId) ?? throw new HighLevelValidateException("The folder no longer exists.");

        // The null-forgiving reads rely on the entry methods having set those fields for that
        // kind. The default arm handles Clear.
        return change.Kind switch
        {
            FolderIconChangeKind.Glyph
                => new SetFolderIconGlyphCommand<TItem>(
                    () => FindOrThrow(),
                    change.Glyph!,
                    change.Weight!,
                    change.ColorHex!),
            FolderIconChangeKind.Asset
                => new SetFolderIconAssetCommand<TItem>(
                    () => FindOrThrow(),
                    change.AssetId,
                    change.ResolveAsset!),
            _ => new ClearFolderIconCommand<TItem>(() => FindOrThrow())
        };
    }
}
