/*
 * Builds the user-facing text for permanently deleting recycle-bin items: a confirmation question
 * shown beforehand and a receipt shown after the items are marked; both pick "item" or "items"
 * from the count and reject negative counts.
 */
namespace Elvoro.AvaloniaUI.Composition;

internal static class PurgeCompletionReceipt
{
    internal const string DeferredDestructionNotice =
        "They'll leave the bin now and be permanently deleted when you close the project. This can't be undone.";

    /// <summary>
    /// The consequences text is inserted directly after the question mark with no space, so the
    /// caller supplies any leading space. For example, 1 and "" give "Permanently delete 1 item
    /// from the recycle bin? They'll leave…", and 0 gives "0 items".
    /// </summary>
    internal static string BuildConfirmBody(int rowCount, string consequences)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(rowCount);
        ArgumentNullException.ThrowIfNull(consequences);
        string noun = rowCount == 1 ? "item" : "items";
        return $"Permanently delete {rowCount} {noun} from the recycle bin?{consequences} {DeferredDestructionNotice}";
    }

    /// <summary>
    /// For example, 3 gives "Removed 3 items from the recycle bin. They'll be permanently deleted
    /// when you close the project."
    /// </summary>
    internal static string BuildMarkedReceipt(int rowCount)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(rowCount);
        string noun = rowCount == 1 ? "item" : "items";
        return $"Removed {rowCount} {noun} from the recycle bin. " +
               "They'll be permanently deleted when you close the project.";
    }
}
