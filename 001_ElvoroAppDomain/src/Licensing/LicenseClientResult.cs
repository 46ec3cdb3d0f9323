using System;

namespace Elvoro.AppDomain.Licensing;

/// <summary>
/// Result of a license-service call that primarily moves data across a network seam.
/// Domain outcomes should remain in the response model.
/// </summary>
public sealed record LicenseClientResult<TResponse>(
    LicenseTransportStatus TransportStatus,
    TResponse? Response)
{
    /// <summary>
    /// Offline carries no response; callers must check TransportStatus before reading Response.
    /// </summary>
    public static LicenseClientResult<TResponse> Offline() =>
        new(LicenseTransportStatus.Offline, default);

    /// <summary>
    /// Ok requires a non-null response, so an Ok result always has data.
    /// </summary>
    public static LicenseClientResult<TResponse> Ok(TResponse response)
    {
        ArgumentNullException.ThrowIfNull(response);
        return new(LicenseTransportStatus.Ok, response);
    }
}
