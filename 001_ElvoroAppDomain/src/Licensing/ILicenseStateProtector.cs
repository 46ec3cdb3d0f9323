namespace Elvoro.AppDomain.Licensing;

/// <summary>
/// License-file secrecy port. <see cref="LicenseStateStore"/> binds
/// <c>DotnetFallbackAes</c> with this protector; the raw AES key embedded there is
/// therefore NOT an OS-protected secret — only the protected key file is guarded by
/// this boundary. Protect: Windows DPAPI (CurrentUser); macOS Keychain;
/// unsupported or platform failure → <see cref="IsSupported"/> is <c>false</c> and
/// the license file is treated as absent.
/// </summary>
public interface ILicenseStateProtector
{
    /// <summary>
    /// When false, Protect and Unprotect must not be relied on, and the store treats the licence
    /// file as absent.
    /// </summary>
    bool IsSupported { get; }

    byte[] Protect(byte[] plainBytes);
    /// <summary>
    /// Must invert Protect for the same user and platform; a failure here leaves the licence file
    /// unreadable, which counts as absent.
    /// </summary>
    byte[] Unprotect(byte[] protectedBytes);
}
