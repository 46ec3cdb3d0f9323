using System;
using System.Security.Cryptography;

namespace Elvoro.License.Contracts.ActivationToken;

/// <summary>
/// Server-side signing of the activation token. The signed message is exactly the
/// UTF-8 JSON payload bytes <see cref="ActivationTokenCodec.SerializePayload"/>
/// produced, so the bytes the client verifies are the bytes the server signed.
/// </summary>
/// <remarks>
/// <paramref name="privateKeyPem"/> passes the same
/// <see cref="ActivationKeyCurvePolicy.IsP256"/> check the verifier applies.
/// </remarks>
public static class ActivationTokenSigner
{
    /// <summary>
    /// Serializes the payload exactly as <see cref="ActivationTokenCodec.SerializePayload"/>
    /// does, signs those bytes with ECDSA-P-256/SHA-256, and returns the composed
    /// <c>base64url(payload).base64url(signature)</c> token.
    /// </summary>
    public static string Sign(ActivationTokenPayload payload, string privateKeyPem)
    {
        ArgumentNullException.ThrowIfNull(payload);
        // An empty or whitespace PEM throws before any serialization or key import is attempted.
        ArgumentException.ThrowIfNullOrWhiteSpace(privateKeyPem);

        // These are the exact bytes that are both signed and embedded in the token, so nothing
        // re-serializes the payload between signing and encoding.
        var payloadBytes = ActivationTokenCodec.SerializePayload(payload);

        using var ecdsa = ECDsa.Create();
        // A malformed PEM throws from the import; unlike the verifier, the signer reports every
        // key problem as an exception.
        ecdsa.ImportFromPem(privateKeyPem);
        if (!ActivationKeyCurvePolicy.IsP256(ecdsa))
        {
            throw new CryptographicException(
                "Activation token signing key is not a NIST P-256 ECDSA private key.");
        }

        // A signature from SignData uses the IEEE P1363 format, which is what VerifyData on the
        // client expects.
        var signature = ecdsa.SignData(payloadBytes, HashAlgorithmName.SHA256);
        return ActivationTokenCodec.ComposeToken(payloadBytes, signature);
    }
}
