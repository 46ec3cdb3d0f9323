
/*
 * The ways a project transition can end: keep open, proceed after a save or an explicit discard,
 * request save-as, or fail.
 */
namespace Elvoro.AvaloniaUI.Shell.Files;

public enum ProjectTransitionResult
{
    KeepOpen,
    ProceedAfterSave,
    ProceedAfterExplicitDiscard,
    SaveAsRequested,
    Failed
}
