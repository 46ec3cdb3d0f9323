namespace Elvoro.AppDomain.Licensing;

public static class LicenseLaunchModeResolver
{
    /// <summary>
    /// Only a licensed launch and a running trial give full mode; every other status, including any
    /// added later, falls back to export-only.
    /// </summary>
    public static AppLaunchMode Resolve(LicenseStartupStatus startupStatus)
    {
        if (startupStatus is LicenseStartupStatus.Licensed or LicenseStartupStatus.TrialActive)
        {
            return AppLaunchMode.Full;
        }

        return AppLaunchMode.ExportOnly;
    }
}
