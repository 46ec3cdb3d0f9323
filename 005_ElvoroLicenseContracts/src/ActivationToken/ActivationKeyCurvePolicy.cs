using System;
using System.Security.Cryptography;

namespace Elvoro.License.Contracts.ActivationToken;

/// <summary>
/// The single source of truth for the activation-token signing key's curve.
/// </summary>
public static class ActivationKeyCurvePolicy
{
    /// <summary>
    /// True only for a NIST P-256 (secp256r1) key: the curve OID must match and the
    /// key size must be 256 bits.
    /// </summary>
    public static bool IsP256(ECDsa? ecdsa)
    {
        // A null key throws rather than returning false, so callers get an argument error, not a
        // rejected key.
        ArgumentNullException.ThrowIfNull(ecdsa);

        var parameters = ecdsa.ExportParameters(false);
        // Both the OID and the key size must match; a key on another curve fails here even if it
        // is also 256 bits.
        return parameters.Curve.Oid.Value == ECCurve.NamedCurves.nistP256.Oid.Value &&
               ecdsa.KeySize == 256;
    }
}
