using System.Runtime.Versioning;
using Microsoft.Win32;

namespace Elvoro.AppDomain.Licensing;

/// <summary>
/// The <see cref="IPlatformMachineIdReader"/> for Windows — the per-install <c>MachineGuid</c> <c>REG_SZ</c> value Windows generates once per install (during Windows Setup or sysprep). Answers <c>null</c> when the value is missing or on any registry I/O failure.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsRegistryMachineIdReader : IPlatformMachineIdReader
{
    private const string MachineGuidRegistryKeyPath = @"SOFTWARE\Microsoft\Cryptography";
    private const string MachineGuidRegistryValueName = "MachineGuid";

    public string? TryReadStableMachineId()
    {
        try
        {
            // Windows writes this value during Windows Setup and sysprep generalisation; when it is absent the caller falls back one level up.
            using var key = Registry.LocalMachine.OpenSubKey(MachineGuidRegistryKeyPath);
            // A missing key, a missing value, or a value that is not a string all produce null.
            return key?.GetValue(MachineGuidRegistryValueName) as string;
        }
        catch
        {
            return null;
        }
    }
}
