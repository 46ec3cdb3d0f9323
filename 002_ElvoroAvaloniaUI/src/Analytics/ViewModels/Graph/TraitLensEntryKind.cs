namespace Elvoro.AvaloniaUI.Analytics.ViewModels.Graph;

/// <summary>
/// What a trait lens picker entry stands for.
/// </summary>
public enum TraitLensEntryKind
{
    /// <summary>A trait folder; checking it covers the keys beneath it.</summary>
    Folder,

    /// <summary>A single trait key.</summary>
    Key,
}
