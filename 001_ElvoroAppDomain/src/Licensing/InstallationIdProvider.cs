/*
 * Produces one installation ID per provider instance and caches it. If the machine ID reader
 * returns a value, that value is SHA-256 hashed into 64 lowercase hex characters. Otherwise a
 * random ID kept in the license state is reused, or a new one is generated and saved there.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Elvoro.AppDomain.Licensing;

/// <summary>
/// Provides installation IDs from a stable machine identifier when available, falling back to a persistent random UUID.
/// </summary>
public sealed class InstallationIdProvider : IInstallationIdProvider
{
    private readonly ILicenseStateStore _stateStore;
    private readonly IPlatformMachineIdReader _machineIdReader;
    private string? _cachedInstallationId;

    public InstallationIdProvider(ILicenseStateStore stateStore, IPlatformMachineIdReader machineIdReader)
    {
        _stateStore = stateStore ?? throw new ArgumentNullException(nameof(stateStore));
        _machineIdReader = machineIdReader ?? throw new ArgumentNullException(nameof(machineIdReader));
    }

    public string GetInstallationId()
    {
        // Later calls return the cached value without touching the reader or the store again.
        if (_cachedInstallationId is not null) return _cachedInstallationId;

        string? machineId = _machineIdReader.TryReadStableMachineId();
        // An empty machine ID still counts as present and gets hashed; only null leads to the
        // fallback.
        _cachedInstallationId = machineId is not null
            ? HashMachineGuid(machineId)
            : ResolveFallbackInstallationId();
        return _cachedInstallationId;
    }

    internal static string HashMachineGuid(string machineGuid)
    {
        byte[] raw = SHA256.HashData(Encoding.UTF8.GetBytes(machineGuid));
        return Convert.ToHexStringLower(raw);
    }

    private string ResolveFallbackInstallationId()
    {
        LicenseState state = _stateStore.Load();
        // A null or empty stored value is treated as absent, so a new ID is generated.
        if (!string.IsNullOrEmpty(state.FallbackInstallationId)) return state.FallbackInstallationId;

        string id = Guid.NewGuid().ToString("N");
        // The record copy keeps every other license state field and changes only the fallback ID
        // before saving.
        _stateStore.Save(state with { FallbackInstallationId = id });
        return id;
    }
}
