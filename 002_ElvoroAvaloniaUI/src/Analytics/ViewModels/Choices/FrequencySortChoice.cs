namespace Elvoro.AvaloniaUI.Analytics.ViewModels.Choices;

/// <summary>
/// One entry for the Frequency sort control. Each entry is one
/// <see cref="FrequencySortKey"/>.
/// </summary>
/// <param name="Key">The semantic key this choice represents.</param>
/// <param name="Display">The human-readable label shown on the row.</param>
public sealed record FrequencySortChoice(FrequencySortKey Key, string Display);
