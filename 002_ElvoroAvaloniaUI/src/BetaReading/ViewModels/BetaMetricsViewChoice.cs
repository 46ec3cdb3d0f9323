/*
 * Pairs a metrics view tab with its shown label and description.
 */
using Elvoro.AvaloniaUI.Shared.ViewModels;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

public sealed record BetaMetricsViewChoice(
    BetaMetricsViewTab Tab,
    string Label,
    string Description) : ILabeledChoice;
