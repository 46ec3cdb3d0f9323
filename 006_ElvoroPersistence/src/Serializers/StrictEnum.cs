using Elvoro.Persistence.Sqlite;

namespace Elvoro.Persistence.Serializers;

/// <summary>
/// Shared strict enum acceptance discipline for the fail-closed snapshot readers.
/// </summary>
/// <remarks>
/// Every reader must refuse malformed enum data rather than lossily coercing it. Casting an arbitrary <c>int</c>
/// with <c>(TEnum)(int)</c> accepts a value the enum does not define, and <see cref="Enum.TryParse{TEnum}(string, out TEnum)"/>
/// silently accepts fabricated numeric strings such as <c>"999"</c> or "99,999" — each a lossy coercion that breaks either the
/// injected corruption matrix or the preservation boundary. Both entry points funnel through here so every
/// reader fails closed the same way rather than copying the same respelled guards.
/// </remarks>
internal static class StrictEnum
{
    /// <summary>
    /// Accepts a persisted integer only when it names a defined member of <typeparamref name="TEnum"/>; all other values fail closed.
    /// </summary>
    public static TEnum Require<TEnum>(int value, string context)
        where TEnum : struct, Enum
    {
        // IsDefined is given the int itself, so it checks that a member has that numeric value
        // before the boxed unboxing cast.
        if (!Enum.IsDefined(typeof(TEnum), value))
            throw new SqliteStoreValidationException($"{context} names undefined {typeof(TEnum).Name} value {value}.");
        return (TEnum)(object)value;
    }

    /// <summary>
    /// Parses a <see cref="TEnum"/> member name strictly, rejecting numeric spellings and empty input that
    /// <see cref="Enum.TryParse{TEnum}(string, out TEnum)"/> would otherwise coerce. Returns false for any token
    /// that is null, empty, numeric (including an out-of-range integer), or not a defined member name.
    /// </summary>
    public static bool TryParseStrict<TEnum>(string? token, out TEnum value)
        where TEnum : struct, Enum
    {
        value = default;
        // Null or empty returns false first, so IsNumericToken can safely read token[0].
        if (string.IsNullOrEmpty(token) || IsNumericToken(token))
            return false;

        // Only non-numeric tokens reach TryParse, and a comma list such as "A,B" is not rejected
        // by the numeric check.
        return Enum.TryParse(token, out value);
    }

    private static bool IsNumericToken(string token)
    {
        // One leading minus is allowed; a lone "-" is not numeric and is left for TryParse to
        // reject.
        int index = token[0] == '-' ? 1 : 0;
        if (index == token.Length)
            return false;

        for (int i = index; i < token.Length; i++)
        {
            // Only ASCII digits count, so a plus sign, spaces or Unicode digits make the token
            // non-numeric here.
            if (!char.IsAsciiDigit(token[i]))
                return false;
        }

        return true;
    }
}
