/*
 * One folder row in a flattened appearance tree, holding the entries filed directly under it.
 */
using Avalonia;
using Elvoro.VisualCore.Library;

namespace Elvoro.AvaloniaUI.TagReading;

public sealed record AppearanceFolderLineVm(
    string Name,
    int Depth,
    IReadOnlyList<AppearanceEntryVm> Entries)
{
    private const double IndentPerLevel = 14d;

    public Thickness Indent => new(Depth * IndentPerLevel, 0d, 0d, 0d);

    /// <summary>
    /// Entries sit one level deeper than their folder, so depth 2 gives a left margin of 42.
    /// </summary>
    public Thickness EntryIndent => new((Depth + 1) * IndentPerLevel, 0d, 0d, 0d);

    public bool HasEntries => Entries.Count > 0;
}
