/*
 * Loads and saves license and trial state; each write reports success as a bool.
 */
namespace Elvoro.AppDomain.Licensing;

public interface ILicenseStateStore
{
    LicenseState Load();
    bool Save(LicenseState state);
    bool Clear();
    TrialState LoadTrial();
    bool SaveTrial(TrialState state);
}
