namespace Elvoro.AppDomain.GlobalSupport.Naming;

/// <summary>
/// Library display names must be distinct across the whole project, case-insensitively
/// (two pictures presenting as exactly the same label is a bug). Unlike
/// <see cref="UniqueNameGenerator"/>, which sequences from suffix 2 (so the second
/// "Omar" is "Omar 2"), this collides by base name first: pasting/importing an item
/// named "Omar" when "Omar" exists yields "Omar (2)", not "Omar 2". The kind still
/// carries the signal — "Omar (2)" could be a picture or a document, but the icon does.
/// </summary>
public static class UniqueLibraryName
{
  /// <summary>The first collision counter: "Omar" taken -> "Omar (2)", matching Windows/Explorer.</summary>
  public const int FirstNameSuffix = 2;

  /// <summary>
  /// Returns <paramref name="baseName"/> when it is free (per <paramref name="isFree"/>),
  /// otherwise the lowest " (n)" suffix (n from <see cref="FirstNameSuffix"/>) that is
  /// free. <paramref name="isFree"/> must be a case-insensitive check over every kind
  /// of library item — the uniqueness is project-wide, not per-kind.
  /// </summary>
  public static string Resolve(string baseName, Func<string, bool> isFree)
  {
    // A blank base name is returned unchanged, without consulting isFree, because no suffix could
    // make it meaningful.
    if (string.IsNullOrWhiteSpace(baseName) || isFree(baseName)) return baseName;
    // The loop has no upper bound and ends only when isFree accepts a candidate, so isFree must
    // eventually return true.
    for (var suffix = FirstNameSuffix;; suffix++)
    {
      // With "Omar" and "Omar (2)" taken, this yields "Omar (3)".
      var candidate = $"{baseName} ({suffix})";
      if (isFree(candidate)) return candidate;
    }
  }
}
