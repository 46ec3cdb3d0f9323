namespace Elvoro.AvaloniaUI.Analytics.ViewModels.Draft;

/// <summary>
/// One row of a folders-by-level readout: a hierarchy depth name, its average words,
/// and how many folders sit at it.
/// </summary>
public sealed record FolderLevelStatRowVm(string LevelName, string AvgWordsText, int FolderCount)
{
    /// <summary>
    /// Singular "folder" only for exactly one; zero and larger counts read "folders".
    /// </summary>
    public string Caption => FolderCount == 1
        ? $"{LevelName} · 1 folder"
        : $"{LevelName} · {FolderCount} folders";
}
