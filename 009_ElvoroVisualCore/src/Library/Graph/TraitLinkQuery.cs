/*
 * Splits a search query at its first colon into a trimmed key part and a trimmed target part,
 * returning null when no non-empty key precedes the colon.
 */
namespace Elvoro.VisualCore.Library.Graph;

public readonly record struct TraitLinkQueryFragment(
    string KeyFragment,
    string TargetFragment)
{
    public bool HasTarget => TargetFragment.Length > 0;
}

public static class TraitLinkQueryParser
{
    public static TraitLinkQueryFragment? TryParse(string? rawQuery)
    {
        if (string.IsNullOrWhiteSpace(rawQuery))
        {
            return null;
        }

        var colonIndex = rawQuery.IndexOf(':');
        // Rejects a missing colon (-1) or a leading one (0); "color: red" gives key "color" and
        // target "red".
        if (colonIndex <= 0)
        {
            return null;
        }

        var keyFragment = rawQuery[..colonIndex].Trim();
        if (keyFragment.Length == 0)
        {
            return null;
        }

        var targetFragment = rawQuery[(colonIndex + 1)..].Trim();
        return new TraitLinkQueryFragment(keyFragment, targetFragment);
    }
}
