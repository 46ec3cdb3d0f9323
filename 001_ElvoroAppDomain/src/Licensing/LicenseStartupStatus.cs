/*
 * Five startup license statuses; Licensed is first, so it is the enum's default value.
 */
namespace Elvoro.AppDomain.Licensing;

public enum LicenseStartupStatus
{
    Licensed,
    TrialActive,
    NeedsActivation,
    EditionUpgradeRequired,
    RequiresConnection,
}
