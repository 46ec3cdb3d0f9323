namespace Elvoro.AppDomain.Licensing;

/// <summary>
/// Returns the stable per-user pre-hashed installation identifier. Called on a
/// background thread; must perform any I/O and creation itself before returning.
/// </summary>
public interface IInstallationIdProvider
{
    /// <summary>
    /// Must return the same value on every call for one user, since it is the installation
    /// identity; any file creation happens inside this call.
    /// </summary>
    string GetInstallationId();
}
