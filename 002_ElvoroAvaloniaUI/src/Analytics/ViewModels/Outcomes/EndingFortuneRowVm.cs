using Elvoro.Core.Ids;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels.Outcomes;

/// <summary>
/// One row of the ending fortune matrix: a tag (or a directed relationship between two tags) and
/// its value in each ending column.
/// </summary>
public sealed class EndingFortuneRowVm
{
    public EndingFortuneRowVm(
        string label,
        string colorHex,
        int[] columnValues,
        TagId? entityTagId = null,
        (TagId From, TagId To)? relationshipPair = null,
        (string From, string To)? relationshipNames = null)
    {
        Label = label;
        ColorHex = colorHex;
        ColumnValues = columnValues;
        EntityTagId = entityTagId;
        RelationshipPair = relationshipPair;
        RelationshipNames = relationshipNames;
    }

    public string Label { get; }

    /// <summary>The row tag's colour; a relationship row uses its source tag's.</summary>
    public string ColorHex { get; }

    /// <summary>One value per ending column, in column order.</summary>
    public int[] ColumnValues { get; }

    /// <summary>The tag a tag row stands for; null on relationship rows.</summary>
    public TagId? EntityTagId { get; }

    /// <summary>The directed pair a relationship row stands for; null on tag rows.</summary>
    public (TagId From, TagId To)? RelationshipPair { get; }

    /// <summary>The two participants' names, drawn as separate links in the row label.</summary>
    public (string From, string To)? RelationshipNames { get; }
}
