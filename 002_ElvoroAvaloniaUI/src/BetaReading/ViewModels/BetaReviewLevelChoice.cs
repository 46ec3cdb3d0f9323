namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

/// <summary>
/// One level the review descends to, as the filter places offer it.
/// <see cref="FolderDepth"/> is where this level's targets sit in the story.
/// </summary>
public sealed record BetaReviewLevelChoice(string Key, string Title, int FolderDepth);
