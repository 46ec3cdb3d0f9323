namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

/// <summary>
/// A page-level section of Collated Feedback.
/// </summary>
public sealed record BetaGroupsPageTab(string Key, string Title, string Subtitle)
{
    /// <summary>The organizing section: reader groups and responses.</summary>
    public const string OrganizeKey = "page:organize";

    /// <summary>The comparison section: all-reader totals and per-reader answers.</summary>
    public const string CompareKey = "page:compare";
}
