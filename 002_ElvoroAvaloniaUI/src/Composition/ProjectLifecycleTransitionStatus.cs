/*
 * The four outcomes of a project lifecycle transition: applied, cancelled, superseded or rejected.
 */
using Elvoro.AvaloniaUI.Shell.Files;

namespace Elvoro.AvaloniaUI.Composition;

public enum ProjectLifecycleTransitionStatus
{
    Applied,
    Cancelled,
    Superseded,
    Rejected
}
