using System.Linq;

namespace Elvoro.AvaloniaUI.Writer.Panels;

/// <summary>
///     Which panel a side opens with, as opposed to <see cref="EditorPanelCatalog" />, which says which kinds a side
///     may <em>show</em>.
/// </summary>
public static class EditorPanelDefaults
{
    /// <summary>
    ///     The left side opens with the first kind offered; the right side opens with the subject's preferred companion
    ///     when it is offered, and otherwise with the last kind offered.
    /// </summary>
    public static EditorPanelKind ForSide(EditorSubjectKind subject, EditorPanelSide side)
    {
        // Only the subject kind is passed, so reader feedback is never considered here and a
        // scene's default ignores it.
        var offered = EditorPanelCatalog.KindsFor(subject);

        // An unknown subject kind is offered nothing; Scene is returned so callers always get a
        // kind, even one not in the offer set.
        if (offered.Count == 0)
        {
            return EditorPanelKind.Scene;
        }

        if (side == EditorPanelSide.Left)
        {
            return offered[0];
        }

        // Tag and BetaReview fall back to the first kind, which is always offered, so the
        // last-kind branch never applies to them.
        var preferred = subject switch
        {
            EditorSubjectKind.Scene => EditorPanelKind.Comments,
            EditorSubjectKind.BackgroundNote => EditorPanelKind.Images,
            _ => offered[0]
        };

        // A background note prefers Images, which it offers; a scene prefers Comments, which it
        // offers, so the last kind is only the fallback for future lists.
        return offered.Contains(preferred) ? preferred : offered[^1];
    }
}
