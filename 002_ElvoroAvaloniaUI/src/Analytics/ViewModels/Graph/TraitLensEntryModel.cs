/*
 * Holds a snapshot of a trait lens entry, which TraitLensChoice.Sync copies onto an existing
 * choice.
 */
namespace Elvoro.AvaloniaUI.Analytics.ViewModels.Graph;

internal sealed record TraitLensEntryModel(
    Guid EntityId,
    TraitLensEntryKind Kind,
    string Name,
    IReadOnlyList<string> GroupPath,
    IReadOnlyList<Guid> DescendantEntityIds,
    bool HasLinks);
