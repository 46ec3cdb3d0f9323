using Elvoro.Core.CommandCore;
using Elvoro.Core.Structures.Trees;

namespace Elvoro.Commands.AppDomain.Library.Folders;

/// <summary>
/// Commits built-in glyph display choices for one folder.
/// </summary>
/// <typeparam name="TItem">
/// Item contract of the folder; selects the library that owns the folder.
/// </typeparam>
public class SetFolderIconGlyphCommand<TItem>
    : FolderIconCommandBase<TItem>
    where TItem : class, IExplore
{
    private string? _newGlyph;
    private string? _newWeight;
    private string? _newColorHex;
    private readonly FolderIconQuad _newQuad;

    /// <summary>
    /// Commits built-in glyph display choices for one folder.
    /// </summary>
    /// <param name="newGlyph">
    /// Phosphor icon name, or null for the default folder glyph.
    /// </param>
    /// <param name="newWeight">Fluent weight, or null for regular.</param>
    /// <param name="newColorHex">
    /// Explicit color hex, or null for theme-derived default.
    /// </param>
    public SetFolderIconGlyphCommand(
        Func<ExploreFolder<TItem>> resolveFolder,
        string? newGlyph,
        string? newWeight,
        string? newColorHex)
        : base(resolveFolder)
    {
        _newGlyph = newGlyph;
        _newWeight = newWeight;
        _newColorHex = newColorHex;
        // Normalised once here, so HasWork compares against trimmed values even though execute
        // passes the raw arguments.
        _newQuad = FolderIconQuad.ForGlyph(_newGlyph, _newWeight, _newColorHex);
    }

    public SetFolderIconGlyphCommand(
        ExploreFolder<TItem> folder,
        string? newGlyph,
        string? newWeight,
        string? newColorHex)
        : this(() => folder, newGlyph, newWeight, newColorHex)
    {
    }

    /// <inheritdoc/>
    protected override bool HasWork() => !OriginalQuad.Equals(_newQuad);

    /// <inheritdoc/>
    protected override void DoExecute()
        => ResolveFolder().SetIconGlyph(_newGlyph, _newWeight, _newColorHex);

    /// <inheritdoc/>
    protected override Command Rebuild(
        Func<ExploreFolder<TItem>> resolver)
        => new SetFolderIconGlyphCommand<TItem>(
            resolver, _newGlyph, _newWeight, _newColorHex);
}
