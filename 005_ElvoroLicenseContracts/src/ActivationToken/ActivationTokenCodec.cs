using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Elvoro.License.Contracts.ActivationToken;

/// <summary>
/// The one place the activation token's bytes are framed and the payload is
/// deserialized:
///
///     token := base64url(payload) "." base64url(signature)
///     signature := ECDSA-P-256 / SHA-256 over the payload BYTES
///     payload bytes := UTF-8 JSON of <see cref="ActivationTokenPayload"/>
/// </summary>
public static class ActivationTokenCodec
{
    /// <summary>
    /// Web defaults (camelCase). The claim names an activation token carries are
    /// additionally pinned by <see cref="ActivationTokenPayload"/>'s explicit
    /// [JsonPropertyName] attributes.
    /// </summary>
    private static readonly JsonSerializerOptions PayloadSerializerOptions =
        new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The exact bytes a signature is verified over: compact UTF-8 JSON of the payload.
    /// </summary>
    public static byte[] SerializePayload(ActivationTokenPayload payload)
    {
        ArgumentNullException.ThrowIfNull(payload);

        // Signer and verifier both route through this one options instance, so the signed bytes
        // and the parsed bytes share one shape.
        return JsonSerializer.SerializeToUtf8Bytes(payload, PayloadSerializerOptions);
    }

    /// <summary>
    /// Deserializes payload bytes into the record. Throws
    /// <see cref="FormatException"/> on invalid JSON, which a verifier deliberately
    /// swallows into a plain invalid result - see <see cref="ActivationTokenVerifier"/>.
    /// </summary>
    public static ActivationTokenPayload DeserializePayload(byte[] payloadBytes)
    {
        ArgumentNullException.ThrowIfNull(payloadBytes);

        try
        {
            // A JSON literal null deserializes to null without a JsonException, so it is turned
            // into the same FormatException as malformed JSON.
            return JsonSerializer.Deserialize<ActivationTokenPayload>(payloadBytes, PayloadSerializerOptions)
                   ?? throw new FormatException("Activation token payload deserialized to null.");
        }
        catch (JsonException ex)
        {
            // Callers catch only FormatException, so JSON errors are rewrapped here rather than
            // left to escape as JsonException.
            throw new FormatException("Activation token payload is not valid JSON.", ex);
        }
    }

    /// <summary>
    /// Joins the encoded payload and signature with the separator; neither base64url half can
    /// contain a '.', so the split in TrySplitToken is unambiguous.
    /// </summary>
    public static string ComposeToken(byte[] payloadBytes, byte[] signatureBytes)
    {
        ArgumentNullException.ThrowIfNull(payloadBytes);
        ArgumentNullException.ThrowIfNull(signatureBytes);

        return $"{Base64UrlEncoding.Encode(payloadBytes)}{ActivationTokenPolicy.TokenPartSeparator}{Base64UrlEncoding.Encode(signatureBytes)}";
    }

    /// <summary>
    /// Splits a token into its decoded payload and signature halves. A wrong part count
    /// or undecodable base64url is a plain false, never a throw.
    /// </summary>
    public static bool TrySplitToken(string token, out byte[] payloadBytes, out byte[] signatureBytes)
    {
        ArgumentNullException.ThrowIfNull(token);

        // The out parameters are set to empty arrays first so that every false return leaves them
        // non-null.
        payloadBytes = [];
        signatureBytes = [];

        var parts = token.Split(ActivationTokenPolicy.TokenPartSeparator);
        // An empty token, a missing separator or an extra '.' all give a part count other than two
        // and are rejected here.
        if (parts.Length != ActivationTokenPolicy.TokenPartCount)
        {
            return false;
        }

        if (!Base64UrlEncoding.TryDecode(parts[0], out var decodedPayload)
            || !Base64UrlEncoding.TryDecode(parts[1], out var decodedSignature))
        {
            return false;
        }

        payloadBytes = decodedPayload;
        signatureBytes = decodedSignature;
        return true;
    }
}
