using Elvoro.Core.Structures.Trees;

namespace Elvoro.Commands.AppDomain.FileExplorer;

public partial class RemoveFolderCommand<TItem>
{
    /// <summary>
    /// The folder's Items track is resolved on every step through the folder resolver; the folder
    /// id is captured once here, so the resolver must already succeed when the command is built.
    /// </summary>
    public RemoveFolderCommand(
        Func<ExploreFolder<TItem>> resolveFolder,
        IEnumerable<Guid> itemIds)
        : base(() => resolveFolder().Items, itemIds)
    {
        _resolveFolder = resolveFolder;
        _folderId = resolveFolder().Id.Value;
    }
}
