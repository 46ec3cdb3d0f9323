/*
 * Activates, deactivates and disposes a ProjectScope, taking the scope to act on in each call.
 */
namespace Elvoro.AvaloniaUI.Composition;

internal interface IProjectScopeController
{
    void Activate(ProjectScope scope);
    void Deactivate(ProjectScope scope);
    void Dispose(ProjectScope scope);
}
