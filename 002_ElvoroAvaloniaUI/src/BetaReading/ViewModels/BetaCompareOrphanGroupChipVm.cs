namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

/// <summary>One reader-group chip inside an orphan comment's timeline flyout.</summary>
public sealed record BetaCompareOrphanGroupChipVm(string GroupLabel, int ResponseCount)
{
    /// <summary>
    /// N0 groups thousands by the current culture, so 1234 shows as "1,234" in English.
    /// </summary>
    public string Text => $"{GroupLabel} ({ResponseCount:N0})";
}
