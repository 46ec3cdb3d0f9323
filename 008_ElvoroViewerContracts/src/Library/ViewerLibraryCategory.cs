/*
 * Immutable record holding a library category's names, icon and sort order.
 */
namespace Elvoro.Viewer.Contracts.Library;

public sealed record ViewerLibraryCategory(
    Guid CategoryId,
    string Name,
    string ShortName,
    string Icon,
    int Order);
