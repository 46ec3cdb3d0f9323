/*
 * Converts bytes to and from URL-safe Base64, in which '+' becomes '-', '/' becomes '_' and
 * trailing '=' padding is dropped. TryDecode reverses each substitution and restores the padding,
 * so any Encode output decodes back to the same bytes.
 */
namespace Elvoro.License.Contracts;

public static class Base64UrlEncoding
{
    private const char StandardBase64PlusCharacter = '+';
    private const char UrlSafePlusReplacementCharacter = '-';
    private const char StandardBase64ForwardSlashCharacter = '/';
    private const char UrlSafeForwardSlashReplacementCharacter = '_';
    private const char Base64PaddingCharacter = '=';
    private const int Base64BlockLength = 4;

    public static string Encode(byte[] data)
    {
        System.ArgumentNullException.ThrowIfNull(data);
        return System.Convert.ToBase64String(data)
            .Replace(StandardBase64PlusCharacter, UrlSafePlusReplacementCharacter)
            .Replace(StandardBase64ForwardSlashCharacter, UrlSafeForwardSlashReplacementCharacter)
            .TrimEnd(Base64PaddingCharacter);
    }

    public static bool TryDecode(string encoded, out byte[] data)
    {
        System.ArgumentNullException.ThrowIfNull(encoded);

        var standardEncoded = encoded
            .Replace(UrlSafePlusReplacementCharacter, StandardBase64PlusCharacter)
            .Replace(UrlSafeForwardSlashReplacementCharacter, StandardBase64ForwardSlashCharacter);
        // This pads to a multiple of four. A 22-character input gets (4 - 2) % 4 = 2 '=' signs,
        // and the outer % 4 turns a 24-character input's 4 into 0. A 21-character input gets
        // three, which no valid Base64 has, so decoding fails.
        var missingPaddingCharacterCount = (Base64BlockLength - standardEncoded.Length % Base64BlockLength) % Base64BlockLength;
        var paddedEncoded = standardEncoded.PadRight(standardEncoded.Length + missingPaddingCharacterCount, Base64PaddingCharacter);

        try
        {
            data = System.Convert.FromBase64String(paddedEncoded);
            return true;
        }
        catch (System.FormatException)
        {
            // Malformed input reports false with an empty array, while a null string still throws.
            data = System.Array.Empty<byte>();
            return false;
        }
    }
}
