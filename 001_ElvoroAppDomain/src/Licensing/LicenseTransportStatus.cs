/*
 * Two-valued license transport status: Ok or Offline.
 */
namespace Elvoro.AppDomain.Licensing;

public enum LicenseTransportStatus
{
    Ok,
    Offline,
}
