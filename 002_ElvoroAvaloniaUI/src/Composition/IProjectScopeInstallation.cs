/*
 * A staged scope installation that can be applied, committed, rolled back and disposed.
 */
namespace Elvoro.AvaloniaUI.Composition;

internal interface IProjectScopeInstallation : IDisposable
{
    void Apply();
    void Commit();
    void Rollback();
}
