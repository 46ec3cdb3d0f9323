namespace Elvoro.AppDomain.Licensing;

/// <summary>
/// The trial-period tracking state — a monotonic anchor used to detect when the local clock has been moved backwards: the last lease receipt received and the wall-clock UTC instant last recorded against it.
/// </summary>
/// <param name="LeaseReceipt">The compact JWT string of the most recent online lease check's receipt. Persisted so a later launch's offline path can still answer from a real lease grant. Null until the first successful online lease check.</param>
/// <param name="LastSeenUtc">The wall-clock UTC instant of the most recent observed use. Null until the first recorded observation.</param>
/// <remarks>
/// This is a monotonic anchor — a floor consulted to detect clock rollback — so there is no interior mutation to record; each write supersedes the previous value wholesale.
/// </remarks>
public sealed record TrialState(string? LeaseReceipt, DateTimeOffset? LastSeenUtc)
{
    /// <summary>
    /// No trial evidence seen on this machine yet.
    /// </summary>
    public static readonly TrialState Empty = new(LeaseReceipt: null, LastSeenUtc: null);
}
