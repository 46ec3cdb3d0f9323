namespace Elvoro.AppDomain.GlobalSupport;

/// <summary>
/// Shared search predicates used by one-shot command and navigation searches.
/// </summary>
public static class TextSearch
{
  /// <summary>
  /// Returns true when any part contains <paramref name="query"/> using ordinal,
  /// case-insensitive comparison. The caller supplies already-normalized multi-part data.
  /// </summary>
  public static bool ContainsQuery(this IEnumerable<string> parts, string query)
    => parts.Any(part => !string.IsNullOrEmpty(part)
                         && part.Contains(query, StringComparison.OrdinalIgnoreCase));
}
