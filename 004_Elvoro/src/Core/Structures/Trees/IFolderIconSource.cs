namespace Elvoro.Core.Structures.Trees;

/// <summary>
/// Read-only contract for folder navigation icon presentation.
/// </summary>
public interface IFolderIconSource
{
    /// <summary>Fixed glyph name such as "folder".</summary>
    string IconGlyph { get; }

    /// <summary>Stroke style such as "thin", "regular", or "bold".</summary>
    string IconWeight { get; }

    /// <summary>Single color for mono rendering in lowercase hex form.</summary>
    string IconColorHex { get; }

    /// <summary>Optional asset reference; authored glyph data wins when present.</summary>
    Guid? IconAssetId { get; }

    /// <summary>True when icon data was authored explicitly.</summary>
    bool HasAuthoredIcon { get; }
}
