namespace Elvoro.AppDomain.Licensing;

public static class LicenseLaunchModeResolver
{
    /// <summary>
    /// Only ProjectOpen and LaunchLicensed give full mode; every other status, including any added
    /// later, falls back to export-only.
    /// </summary>
    public static AppLaunchMode Resolve(LicenseStartupStatus startupStatus)
    {
        if (startupStatus is LicenseStartupStatus.ProjectOpen or LicenseStartupStatus.LaunchLicensed)
        {
            return AppLaunchMode.Full;
        }

        return AppLaunchMode.ExportOnly;
    }
}
