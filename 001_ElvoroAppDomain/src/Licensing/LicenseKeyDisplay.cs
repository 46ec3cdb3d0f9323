namespace Elvoro.AppDomain.Licensing;

/// <summary>
/// Presentation-only masking of a normalized license key.
/// <para>
/// Shape: prefix + '-…-' + suffix. Prefix is the first four characters of the key;
/// suffix is the last five characters of the key.
/// </para>
/// </summary>
public static class LicenseKeyDisplay
{
    public static string Masked(string normalizedLicenseKey)
    {
        ArgumentNullException.ThrowIfNull(normalizedLicenseKey);

        // The prefix is four characters long. Keys shorter than the prefix or suffix are not
        // rejected; both slices clamp to the key's length.
        int prefixLength = Math.Min("THRU".Length, normalizedLicenseKey.Length);
        string prefix = normalizedLicenseKey[..prefixLength];

        // For a key shorter than nine characters the two parts overlap, so "ABC" masks as
        // "ABC-…-ABC" and the whole key is shown.
        int suffixLength = Math.Min(5, normalizedLicenseKey.Length);
        string suffix = normalizedLicenseKey[^suffixLength..];

        return $"{prefix}-…-{suffix}";
    }
}
