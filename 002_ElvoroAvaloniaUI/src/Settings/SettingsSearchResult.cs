namespace Elvoro.AvaloniaUI.Settings;

/// <summary>One search match: a setting or section label, the page that owns the surface, and the page's own plain-English description as context.</summary>
public sealed record SettingsSearchResult(string Label, string Destination, string Description);
