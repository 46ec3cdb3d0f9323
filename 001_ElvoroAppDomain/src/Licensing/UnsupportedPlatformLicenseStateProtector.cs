namespace Elvoro.AppDomain.Licensing;

/// <summary>
/// The <see cref="ILicenseStateProtector"/> for a platform that has no real protector — an explicit fallback.
/// </summary>
/// <remarks>
/// <see cref="IsSupported"/> always answers <c>false</c>, so every consumer guards before calling <see cref="Protect"/> or <see cref="Unprotect"/>. The <see cref="NotSupportedException"/> throws are deliberate fail-loud defence-in-depth: an unguarded caller gets a named exception, not a <c>NullReferenceException</c> or a silent fallback to plaintext.
/// </remarks>
public sealed class UnsupportedPlatformLicenseStateProtector : ILicenseStateProtector
{
    /// <summary>
    /// Always false, so the throwing members below should never be reached through a guarded
    /// caller.
    /// </summary>
    public bool IsSupported => false;

    public byte[] Protect(byte[] plainBytes) =>
        throw new NotSupportedException(
            $"{nameof(UnsupportedPlatformLicenseStateProtector)} has no protector for this platform; callers must check IsSupported first.");

    public byte[] Unprotect(byte[] protectedBytes) =>
        throw new NotSupportedException(
            $"{nameof(UnsupportedPlatformLicenseStateProtector)} has no protector for this platform; callers must check IsSupported first.");
}
