/*
 * Stages a candidate ProjectScope and hands back a disposable installation for it.
 */
namespace Elvoro.AvaloniaUI.Composition;

internal interface IProjectScopeHost
{
    IProjectScopeInstallation Stage(ProjectScope candidate);
}
