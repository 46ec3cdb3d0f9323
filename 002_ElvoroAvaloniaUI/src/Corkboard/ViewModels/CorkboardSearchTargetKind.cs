namespace Elvoro.AvaloniaUI.Corkboard.ViewModels;

/// <summary>
/// Which corkboard content a search result targets: a text card (scene,
/// note, label, or frame) or an image card.
/// </summary>
public enum CorkboardSearchTargetKind
{
    /// <summary>
    /// Image results are targeted separately from text cards, which cover scenes, notes, labels and
    /// frames.
    /// </summary>
    TextCard,
    Image,
}
