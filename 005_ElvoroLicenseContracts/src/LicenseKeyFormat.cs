/*
 * Defines the license key: a four-character prefix ('THRU' when generated, 'UNIQ' when
 * owner-issued) and twenty characters from a 32-symbol alphabet. Keys are produced as
 * hyphen-separated five-character segments. Normalize strips the hyphens and upper-cases the key,
 * giving the 24-character form that IsValidNormalizedFormat checks and FixedTimeEquals compares.
 * ToDisplayForm and ToMaskedDisplayForm turn a normalized key back into hyphenated text.
 */
namespace Elvoro.License.Contracts;

public static class LicenseKeyFormat
{
    /// <summary>
    /// Digits and upper-case letters without I, L, O and U make 32 symbols, so each random
    /// character carries five bits and twenty characters carry 100.
    /// </summary>
    public const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// <summary>Prefix of release-generated keys.</summary>
    public const string KeyPrefix = "THRU";

    /// <summary>Prefix of owner-issued keys.</summary>
    public const string IssuedKeyPrefix = "UNIQ";

    public const int SegmentCount = 4;
    public const int SegmentLength = 5;
    public const char SegmentSeparator = '-';
    public const int RandomCharacterCount = 20;
    /// <summary>
    /// The 4 is the prefix length. Both prefixes have four characters, so the methods below slice
    /// with KeyPrefix.Length whichever prefix the key has.
    /// </summary>
    public const int NormalizedLength = 4 + RandomCharacterCount;

    private const char MaskCharacter = '•';

    public static string Generate() => GenerateWithPrefix(KeyPrefix);

    /// <summary>
    /// Generates an owner-issued key. Same 24-character shape; only the prefix differs.
    /// </summary>
    public static string GenerateOwnerIssued() => GenerateWithPrefix(IssuedKeyPrefix);

    private static string GenerateWithPrefix(string prefix)
    {
        // Cryptographically random generation of four 5-character segments.
        char[] randomCharacters = new char[RandomCharacterCount];
        for (var index = 0; index < RandomCharacterCount; index++)
        {
            // RandomNumberGenerator.GetInt32 draws uniformly from 0 to 31, so every alphabet
            // symbol is equally likely.
            randomCharacters[index] = Alphabet[System.Security.Cryptography.RandomNumberGenerator.GetInt32(Alphabet.Length)];
        }

        // The capacity is the exact output length: 4 + 1 + 20 + 3 = 28, the prefix plus four
        // separators plus twenty characters.
        var builder = new System.Text.StringBuilder(prefix.Length + 1 + RandomCharacterCount + (SegmentCount - 1));
        builder.Append(prefix);
        for (var segment = 0; segment < SegmentCount; segment++)
        {
            builder.Append(SegmentSeparator);
            builder.Append(randomCharacters, segment * SegmentLength, SegmentLength);
        }
        return builder.ToString();
    }

    public static string ToDisplayForm(string normalizedLicenseKey)
    {
        System.ArgumentNullException.ThrowIfNull(normalizedLicenseKey);

        // The random part is everything after the first four characters. The prefix appended below
        // is copied from the input rather than from KeyPrefix, so UNIQ keys keep their own prefix.
        var randomPart = normalizedLicenseKey[KeyPrefix.Length..];

        var builder = new System.Text.StringBuilder(normalizedLicenseKey.Length + SegmentCount);
        builder.Append(System.MemoryExtensions.AsSpan(normalizedLicenseKey, 0, KeyPrefix.Length));
        // Each pass adds a separator and five characters, turning a 24-character key into 28. A
        // random part whose length is not a multiple of five makes the last Append throw.
        for (var index = 0; index < randomPart.Length; index += SegmentLength)
        {
            builder.Append(SegmentSeparator);
            builder.Append(randomPart, index, SegmentLength);
        }
        return builder.ToString();
    }

    public static string ToMaskedDisplayForm(string normalizedLicenseKey)
    {
        System.ArgumentNullException.ThrowIfNull(normalizedLicenseKey);

        var randomPart = normalizedLicenseKey[KeyPrefix.Length..];

        var builder = new System.Text.StringBuilder(normalizedLicenseKey.Length + SegmentCount);
        builder.Append(System.MemoryExtensions.AsSpan(normalizedLicenseKey, 0, KeyPrefix.Length));
        for (var index = 0; index < randomPart.Length; index += SegmentLength)
        {
            builder.Append(SegmentSeparator);
            // Every segment but the last is masked. With 20 random characters, indices 0, 5 and 10
            // each give five bullets, while index 15 (15 + 5 = 20) keeps its characters:
            // THRU-•••••-•••••-•••••-7KQ2M.
            if (index + SegmentLength < randomPart.Length)
            {
                builder.Append(MaskCharacter, SegmentLength);
            }
            else
            {
                // Whatever remains is copied, so a short final segment is shown as it is rather
                // than throwing.
                builder.Append(randomPart, index, randomPart.Length - index);
            }
        }
        return builder.ToString();
    }

    /// <summary>Removes hyphen separators and upper-cases the key.</summary>
    public static string Normalize(string licenseKey)
    {
        System.ArgumentNullException.ThrowIfNull(licenseKey);
        // Only hyphens are removed. Spaces or other characters stay and then fail the length or
        // alphabet check.
        return licenseKey.Replace(SegmentSeparator.ToString(), string.Empty, System.StringComparison.Ordinal).ToUpperInvariant();
    }

    public static bool IsValidNormalizedFormat(string normalizedLicenseKey)
    {
        System.ArgumentNullException.ThrowIfNull(normalizedLicenseKey);
        if (normalizedLicenseKey.Length != NormalizedLength)
        {
            return false;
        }
        if (!normalizedLicenseKey.StartsWith(KeyPrefix, System.StringComparison.Ordinal)
            && !normalizedLicenseKey.StartsWith(IssuedKeyPrefix, System.StringComparison.Ordinal))
        {
            return false;
        }
        // Scanning starts after the prefix. The alphabet holds only upper-case letters, so a key
        // must pass through Normalize before this check.
        for (var index = KeyPrefix.Length; index < normalizedLicenseKey.Length; index++)
        {
            if (Alphabet.IndexOf(normalizedLicenseKey[index]) < 0)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>Constant-time comparison of two normalized license keys.</summary>
    public static bool FixedTimeEquals(string firstNormalizedLicenseKey, string secondNormalizedLicenseKey)
    {
        System.ArgumentNullException.ThrowIfNull(firstNormalizedLicenseKey);
        System.ArgumentNullException.ThrowIfNull(secondNormalizedLicenseKey);

        // Keys of differing length return at once. Equal-length keys are compared without stopping
        // at the first differing byte, so the time taken does not reveal where they differ.
        if (firstNormalizedLicenseKey.Length != secondNormalizedLicenseKey.Length)
        {
            return false;
        }
        var firstBytes = System.Text.Encoding.UTF8.GetBytes(firstNormalizedLicenseKey);
        var secondBytes = System.Text.Encoding.UTF8.GetBytes(secondNormalizedLicenseKey);
        return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(firstBytes, secondBytes);
    }
}
