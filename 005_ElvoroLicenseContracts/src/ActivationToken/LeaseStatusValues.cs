namespace Elvoro.License.Contracts.ActivationToken;

/// <summary>
/// Values of <see cref="ActivationTokenPayload.LeaseStatus"/>.
/// </summary>
public static class LeaseStatusValues
{
    /// <summary>
    /// Wire value of the lease status claim; the client compares against these exact lowercase
    /// strings.
    /// </summary>
    public const string Licensed = "licensed";

    public const string Trial = "trial";
}
