using System.Globalization;
using System.Reflection;

namespace Elvoro.AppDomain.Licensing;

/// <summary>
/// Authoritative current edition for local licensing and updater checks. The
/// value comes from the SharedVersion binary-major pin via MSBuild metadata,
/// never from a hand-maintained runtime constant.
/// </summary>
public static class ProductEdition
{
    /// <summary>
    /// Installs of this edition accept state that carries no edition marker, through IsCompatible's
    /// null branch.
    /// </summary>
    public const int FirstMajor = 1;

    private const string AssemblyMetadataName = "ElvoroProductEditionMajor";

    /// <summary>
    /// Read once at type initialisation; a missing or non-positive metadata value makes every
    /// ProductEdition access throw TypeInitializationException.
    /// </summary>
    public static int CurrentMajor { get; } = ReadPublishedMajor();

    private static Version PublishedVersion { get; } = ReadPublishedVersion();

    /// <summary>
    /// Release presentation derived from the SharedVersion assembly identity.
    /// </summary>
    public static string CurrentVersion { get; } =
        FormattableString.Invariant($"{PublishedVersion.Major}.{PublishedVersion.Minor}.{PublishedVersion.Build}");

    private static Version ReadPublishedVersion()
    {
        var assemblyVersion = typeof(ProductEdition).Assembly.GetName().Version
            ?? throw new InvalidOperationException("Elvoro.AppDomain is missing an assembly version.");

        return new Version(
            assemblyVersion.Major,
            assemblyVersion.Minor,
            Math.Max(assemblyVersion.Build, 0),
            Math.Max(assemblyVersion.Revision, 0));
    }

    /// <summary>
    /// An installation may use an ownership marker from its own edition or any
    /// later edition, but not one from an earlier edition.
    /// </summary>
    public static bool IsCompatible(int? ownedEditionMajor) =>
        ownedEditionMajor is { } ownedMajor
            ? ownedMajor >= CurrentMajor
            : CurrentMajor == FirstMajor;

    internal static bool IsNewerPublishedVersion(string? candidateVersion) =>
        TryParseReleaseVersion(candidateVersion, out var candidate)
        && candidate > PublishedVersion;

    /// <summary>
    /// Parse a release version while ignoring optional SemVer pre-release or
    /// build metadata. Public releases must advance the numeric version.
    /// </summary>
    internal static bool TryParseReleaseVersion(string? candidateVersion, out Version version)
    {
        version = new Version();
        if (string.IsNullOrWhiteSpace(candidateVersion))
        {
            return false;
        }

        var metadataStart = candidateVersion.IndexOfAny(['-', '+']);
        var numeric = metadataStart < 0
            ? candidateVersion
            : candidateVersion[..metadataStart];
        // A zero major, such as "0.9", is rejected as not a release.
        if (!Version.TryParse(numeric.Trim(), out var parsed) || parsed.Major <= 0)
        {
            return false;
        }

        version = new Version(
            parsed.Major,
            parsed.Minor,
            Math.Max(parsed.Build, 0),
            Math.Max(parsed.Revision, 0));
        return true;
    }

    private static int ReadPublishedMajor()
    {
        foreach (var metadata in typeof(ProductEdition).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>())
        {
            if (!string.Equals(metadata.Key, AssemblyMetadataName, StringComparison.Ordinal))
            {
                continue;
            }

            // NumberStyles.None rejects signs, whitespace and separators, so only plain digits are
            // accepted.
            if (int.TryParse(
                    metadata.Value,
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out var major)
                && major > 0)
            {
                return major;
            }

            // Only the first matching key is considered; an invalid value throws instead of
            // falling through to a later attribute.
            break;
        }

        throw new InvalidOperationException(
            "Elvoro.AppDomain is missing a positive ElvoroProductEditionMajor assembly value.");
    }
}
