namespace Elvoro.AppDomain.GlobalSupport.Naming;

/// <summary>
/// Generates the next unique name from a base and a free-name predicate, by the
/// app's naming convention: the first collision yields "<c>Base 2</c>", then
/// "<c>Base 3</c>", and so on.
/// </summary>
public static class UniqueNameGenerator
{
  /// <summary>The first collision counter: "Server" taken -> "Server 2".</summary>
  public const int FirstNameSuffix = 2;

  /// <summary>
  /// Returns <paramref name="baseName"/> when <paramref name="isFree"/> reports it free,
  /// otherwise the first "<c>baseName n</c>" for n = <paramref name="firstSuffix"/>,
  /// <paramref name="firstSuffix"/>+1, ... that <paramref name="isFree"/> reports
  /// free. <paramref name="isFree"/> captures whatever set is being checked, ideally
  /// case-insensitively. The default first counter is <see cref="FirstNameSuffix"/>.
  /// </summary>
  public static string Generate(string baseName, Func<string, bool> isFree, int firstSuffix = FirstNameSuffix)
  {
    // Unlike UniqueLibraryName, a blank base name is still checked and suffixed, giving names such
    // as " 2".
    if (isFree(baseName)) return baseName;
    // No upper bound: a predicate that never reports a name free loops forever, and the counter
    // would overflow past int.MaxValue.
    for (int counter = firstSuffix;; counter++)
    {
      // With "Server" and "Server 2" taken and the default first suffix, this yields "Server 3".
      var candidate = $"{baseName} {counter}";
      if (isFree(candidate)) return candidate;
    }
  }
}
