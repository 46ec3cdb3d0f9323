/*
 * Wraps a matched snippet and its display text as a search result, taking its label and icon from
 * the target kind.
 */
using Elvoro.AppDomain.Corkboard;

namespace Elvoro.AvaloniaUI.Corkboard.ViewModels;

public sealed record CorkboardSearchResult(Snippet Snippet, string DisplayText, string KindLabel, string Icon)
{
    public static CorkboardSearchResult Create(Snippet snippet, CorkboardSearchTargetKind kind, string displayText)
    {
        return kind switch
        {
            CorkboardSearchTargetKind.TextCard => new CorkboardSearchResult(snippet, displayText, "Card", "note"),
            CorkboardSearchTargetKind.Image => new CorkboardSearchResult(snippet, displayText, "Image", "image"),
            _ => throw new System.ArgumentOutOfRangeException(nameof(kind))
        };
    }
}
