/*
 * Checks licence-key format and activation tokens. Generated keys are normalized from lower case,
 * validated, and shown in full or masked display form, and malformed keys are refused. Tokens are
 * signed with a fresh P-256 private key and verified with the matching public key; a changed
 * payload, another key, an extra segment, an undecodable first part or a P-384 key all fail.
 */
using System.Security.Cryptography;
using Elvoro.License.Contracts;
using Elvoro.License.Contracts.ActivationToken;
using Xunit;

namespace Elvoro.Tests.License;

public class LicenseKeyFormatTests
{
    [Fact]
    public void GeneratedKeyNormalizesToValidFormatAndMasksAllButLastSegment()
    {
        var display = LicenseKeyFormat.Generate();
        // Lower-casing first checks that Normalize accepts either case and that its result
        // converts back to the exact generated display form.
        var normalized = LicenseKeyFormat.Normalize(display.ToLowerInvariant());

        Assert.True(LicenseKeyFormat.IsValidNormalizedFormat(normalized));
        Assert.Equal(display, LicenseKeyFormat.ToDisplayForm(normalized));
        // The masked form hides every segment but the last, which is the final five characters of
        // the normalized key.
        Assert.Equal($"THRU-•••••-•••••-•••••-{normalized[^5..]}", LicenseKeyFormat.ToMaskedDisplayForm(normalized));
    }

    [Theory]
    [InlineData("THRUAAAAABBBBBCCCCCDDDD")]   // too short
    [InlineData("ABCDAAAAABBBBBCCCCCDDDDD")]  // unknown prefix
    [InlineData("THRUAAAAABBBBBCCCCCDDDDI")]  // I is not in the alphabet
    [InlineData("THRU AAAABBBBBCCCCCDDDDD")]  // only hyphens are separators
    public void MalformedKeysAreRefused(string key) =>
        Assert.False(LicenseKeyFormat.IsValidNormalizedFormat(key));

    [Fact]
    public void OwnerIssuedKeyIsValidAndComparesByValue()
    {
        var key = LicenseKeyFormat.Normalize(LicenseKeyFormat.GenerateOwnerIssued());
        Assert.StartsWith(LicenseKeyFormat.IssuedKeyPrefix, key);
        Assert.True(LicenseKeyFormat.IsValidNormalizedFormat(key));
        // string.Copy makes a separate instance, so equality is judged by content; flipping the
        // last character (A to B, anything else to A) always makes it differ.
        Assert.True(LicenseKeyFormat.FixedTimeEquals(key, string.Copy(key)));
        Assert.False(LicenseKeyFormat.FixedTimeEquals(key, key[..^1] + (key[^1] == 'A' ? 'B' : 'A')));
    }
}

public class ActivationTokenTests
{
    /// <summary>
    /// The payload is fixed, with its expiry 90 days after the Unix epoch, so verification can be
    /// compared by value.
    /// </summary>
    private static readonly ActivationTokenPayload Payload = new(
        7, 11, "install-1", DateTimeOffset.UnixEpoch, DateTimeOffset.UnixEpoch.AddDays(90), LeaseStatusValues.Licensed);

    private static (string PrivatePem, string PublicPem) NewKey(ECCurve curve)
    {
        using var ecdsa = ECDsa.Create(curve);
        // Both halves are exported as PEM text, and the ECDsa instance is disposed once they are.
        return (ecdsa.ExportECPrivateKeyPem(), ecdsa.ExportSubjectPublicKeyInfoPem());
    }

    [Fact]
    public void SignedTokenVerifiesToTheSamePayload()
    {
        var (privatePem, publicPem) = NewKey(ECCurve.NamedCurves.nistP256);
        var token = ActivationTokenSigner.Sign(Payload, privatePem);

        Assert.True(ActivationTokenVerifier.TryVerify(token, publicPem, out var payload));
        Assert.Equal(Payload, payload);
    }

    [Fact]
    public void TamperedTokenOrAnotherKeyIsRefused()
    {
        var (privatePem, publicPem) = NewKey(ECCurve.NamedCurves.nistP256);
        var (_, otherPublicPem) = NewKey(ECCurve.NamedCurves.nistP256);
        var token = ActivationTokenSigner.Sign(Payload, privatePem);

        Assert.True(ActivationTokenCodec.TrySplitToken(token, out _, out var signature));
        // The forged payload differs only in LicenseId (8 instead of 7) and is paired with the
        // original signature, so only the payload check can catch it.
        var forged = ActivationTokenCodec.SerializePayload(Payload with { LicenseId = 8 });

        Assert.False(ActivationTokenVerifier.TryVerify(ActivationTokenCodec.ComposeToken(forged, signature), publicPem, out var p1));
        Assert.Null(p1);
        Assert.False(ActivationTokenVerifier.TryVerify(token, otherPublicPem, out _));
        Assert.False(ActivationTokenVerifier.TryVerify(token + ".x", publicPem, out _));
        // The first case adds a third dot-separated part; the second keeps the signature part but
        // replaces the payload part with "@@@".
        Assert.False(ActivationTokenVerifier.TryVerify("@@@." + token.Split('.')[1], publicPem, out _));
    }

    [Fact]
    public void KeysOffTheP256CurveAreRefused()
    {
        var (privatePem, publicPem) = NewKey(ECCurve.NamedCurves.nistP384);
        // Signing rejects a P-384 key with a CryptographicException, and a P-256-signed token does
        // not verify against a P-384 public key.
        Assert.Throws<CryptographicException>(() => ActivationTokenSigner.Sign(Payload, privatePem));

        var (p256Private, _) = NewKey(ECCurve.NamedCurves.nistP256);
        Assert.False(ActivationTokenVerifier.TryVerify(ActivationTokenSigner.Sign(Payload, p256Private), publicPem, out _));
    }
}
