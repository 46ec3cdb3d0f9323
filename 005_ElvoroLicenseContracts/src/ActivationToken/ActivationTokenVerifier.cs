using System;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;

namespace Elvoro.License.Contracts.ActivationToken;

/// <summary>
/// Client-side validation of the activation token. Mirrors
/// <see cref="ActivationTokenSigner"/>.
/// </summary>
/// <remarks>
/// A malformed, truncated, base64url-corrupt, bit-flipped (payload or signature),
/// wrong-curve or otherwise unverifiable token is a plain <see langword="false"/>;
/// argument errors are reported with exceptions.
/// </remarks>
public static class ActivationTokenVerifier
{
    /// <summary>
    /// Splits, verifies, and deserializes an activation token against the given
    /// public key. Returns <see langword="true"/> with a non-null
    /// <paramref name="payload"/> ONLY when every verification step passes; otherwise
    /// <see langword="false"/> and <paramref name="payload"/> is set to null.
    ///
    /// Order is fail-fast: a structurally bad token is a false with no crypto work done
    /// (TrySplitToken), a wrong-curve key is a false before the signature is even
    /// attempted (ActivationKeyCurvePolicy.IsP256), and only once the signature
    /// verifies are the payload bytes deserialized.
    /// </summary>
    public static bool TryVerify(
        string token,
        string publicKeyPem,
        [NotNullWhen(true)] out ActivationTokenPayload? payload)
    {
        ArgumentNullException.ThrowIfNull(token);
        // Token and key argument errors throw; only the content of the token is reported as false.
        ArgumentException.ThrowIfNullOrWhiteSpace(publicKeyPem);

        // Set before any return so that every false path leaves payload null, as NotNullWhen(true)
        // promises.
        payload = null;

        // Structural failure (wrong part count, undecodable base64url) - no crypto yet.
        if (!ActivationTokenCodec.TrySplitToken(token, out var payloadBytes, out var signatureBytes))
        {
            return false;
        }

        using var ecdsa = ECDsa.Create();
        // A PEM that cannot be parsed throws from the import instead of returning false, unlike a
        // token that cannot be parsed.
        ecdsa.ImportFromPem(publicKeyPem);

        // Wrong-curve key: checked BEFORE VerifyData so a swapped key is rejected
        // deliberately rather than fed into the signature primitive at all.
        if (!ActivationKeyCurvePolicy.IsP256(ecdsa))
        {
            return false;
        }

        // Nothing below runs on a payload the key has not vouched for.
        if (!ecdsa.VerifyData(
                payloadBytes,
                signatureBytes,
                HashAlgorithmName.SHA256))
        {
            return false;
        }

        try
        {
            // Deserializing only after VerifyData succeeds means the JSON parser only ever sees
            // bytes the server signed.
            payload = ActivationTokenCodec.DeserializePayload(payloadBytes);
            return true;
        }
        catch (FormatException)
        {
            // A signature that verifies over bytes that are not valid payload JSON
            // is still a plain false.
            payload = null;
            return false;
        }
    }
}
