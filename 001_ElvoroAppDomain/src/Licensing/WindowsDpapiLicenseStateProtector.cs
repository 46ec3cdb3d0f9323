using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace Elvoro.AppDomain.Licensing;

/// <summary>
/// Protects <see cref="LicenseState"/> on Windows via DPAPI (<see cref="ProtectedData"/>'s <c>CurrentUser</c> scope, the default <see cref="DataProtectionScope"/> value). The blob is bound to the current Windows user account — a copy of the license-state file under another account, or on another machine, cannot be decrypted.
///
/// <para>
/// DPAPI is an ordinary .NET API taking <c>byte[]</c> and returning <c>byte[]</c>, so this type is byte-array-in / byte-array-out on every line and uses no <see cref="System.Runtime.InteropServices.SafeHandle"/> of its own.
/// </para>
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsDpapiLicenseStateProtector : ILicenseStateProtector
{
    // A fixed, project-specific entropy value — DataProtectionScope.CurrentUser already binds the blob to this Windows user account; the same entropy is required to decrypt what this build wrote. UTF-8, so the bytes are stable across host platforms.
    private static readonly byte[] ProtectionEntropy = Encoding.UTF8.GetBytes("Elvoro.License.v1");

    public bool IsSupported => true;

    /// <summary>
    /// Output is usable only by the same Windows user with the same entropy bytes; changing the
    /// entropy string makes earlier files unreadable.
    /// </summary>
    public byte[] Protect(byte[] plainBytes) =>
        ProtectedData.Protect(plainBytes, ProtectionEntropy, DataProtectionScope.CurrentUser);

    /// <summary>
    /// Throws CryptographicException on a blob from another user or machine or one that has been
    /// tampered with.
    /// </summary>
    public byte[] Unprotect(byte[] protectedBytes) =>
        ProtectedData.Unprotect(protectedBytes, ProtectionEntropy, DataProtectionScope.CurrentUser);
}
