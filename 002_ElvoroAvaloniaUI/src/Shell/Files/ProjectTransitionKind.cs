/*
 * The kinds of project transition: close, switch, open existing, sample, or new project.
 */
namespace Elvoro.AvaloniaUI.Shell.Files;

public enum ProjectTransitionKind
{
    Close,
    Switch,
    OpenExisting,
    Sample,
    NewProject
}
