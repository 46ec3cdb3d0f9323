namespace Elvoro.AppDomain.Licensing;

/// <summary>
/// Raw OS machine root ID. Returns null when unavailable.
/// </summary>
public interface IPlatformMachineIdReader
{
    /// <summary>
    /// Null means no machine id can be read on this platform; callers must cope without one.
    /// </summary>
    string? TryReadStableMachineId();
}
