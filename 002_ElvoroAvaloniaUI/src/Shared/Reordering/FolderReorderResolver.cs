using Elvoro.Core.DomainLogic.OrchestratorMutation.ContiguousOrchestrators;
using Elvoro.Core.Structures.Lists;
using Elvoro.Core.Support.Interfaces.BaseProperties;

namespace Elvoro.AvaloniaUI.Shared.Reordering;

/// <summary>
/// Policy nucleus of the folder reorder contract.
///
/// Converts a target gap index into the final insert position, so Before/After
/// work regardless of where the dragged source sits. A no-op (dropped onto the
/// dragged item itself or onto the drop-target item) yields <c>null</c>.
/// </summary>
internal static class FolderReorderResolver
{
    /// <summary>
    /// Resolves the final insert index for a drop.
    ///
    /// Same folder → <c>DropIndexMath.GapToSlot(gapIndex, fromIndex)</c> (converts
    /// the gap into an insert slot); otherwise the raw <c>gapIndex</c> is kept.
    /// The "same folder" decision is carried EXPLICITLY via
    /// <paramref name="convertSameFolderSlot"/>.
    ///
    /// Degenerate-target no-op: destination equal to the dragged item or the
    /// drop-target item → null.
    /// </summary>
    /// <param name="sourceItems">The origin items list, used to find the dragged item's index.</param>
    /// <param name="sourceFolderId">The dragged item's own folder.</param>
    /// <param name="destinationId">The drop destination folder (or root sentinel).</param>
    /// <param name="fromItem">Dragged item.</param>
    /// <param name="toItem">Drop-target item.</param>
    /// <param name="gapIndex">Target gap index.</param>
    /// <param name="convertSameFolderSlot">Whether a same-folder drop converts the gap into a slot.</param>
    /// <returns>The insert index, or null for a no-op.</returns>
    public static int? ResolveDropIndex<TItem>(
        IReadOnlyList<TItem> sourceItems,
        Guid sourceFolderId,
        Guid destinationId,
        TItem fromItem,
        TItem toItem,
        int gapIndex,
        bool convertSameFolderSlot)
        where TItem : IUnique
    {
        // Dropping a folder into itself or into the target row's own id is treated as a no-op
        // whatever the placement.
        if (destinationId == fromItem.Id || destinationId == toItem.Id)
            return null;

        // When the flag is false the gap is used raw even within one folder, so the caller decides
        // whether the source row still counts.
        var isSameFolder = convertSameFolderSlot && destinationId == sourceFolderId;

        return isSameFolder
            ? DropIndexMath.GapToSlot(gapIndex, UniqueListSearch.IndexOfById(sourceItems, fromItem.Id, 0))
            : gapIndex;
    }
}
