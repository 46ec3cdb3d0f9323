namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

/// <summary>
/// One label-value row of what a package declared about itself, authored by the
/// publisher and never verifiable here.
/// </summary>
public sealed record BetaReceiptFactVm(string Label, string Value, string HoverDetail);
