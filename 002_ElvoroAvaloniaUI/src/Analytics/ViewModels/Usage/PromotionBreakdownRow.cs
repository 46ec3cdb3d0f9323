/*
 * Immutable record pairing a display label with a count, compared by value.
 */
namespace Elvoro.AvaloniaUI.Analytics.ViewModels.Usage;

public sealed record PromotionBreakdownRow(string Label, int Count);
