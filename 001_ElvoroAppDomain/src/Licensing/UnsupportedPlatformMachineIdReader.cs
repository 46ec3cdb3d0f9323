namespace Elvoro.AppDomain.Licensing;

/// <summary>
/// The <see cref="IPlatformMachineIdReader"/> for a platform that has no per-host stable-machine-identifier source — the same explicit-fallback pattern <see cref="UnsupportedPlatformLicenseStateProtector"/> uses.
/// </summary>
/// <remarks>
/// <see cref="TryReadStableMachineId"/> always answers <c>null</c>, the same result a platform reader gives when its underlying source is unavailable.
/// </remarks>
public sealed class UnsupportedPlatformMachineIdReader : IPlatformMachineIdReader
{
    /// <summary>
    /// Null means "no identifier", never an empty string.
    /// </summary>
    public string? TryReadStableMachineId() => null;
}
