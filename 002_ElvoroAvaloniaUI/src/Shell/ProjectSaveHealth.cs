namespace Elvoro.AvaloniaUI.Shell;

/// <summary>
/// What the shell's save indicator shows — an operational banner, never the
/// dirty dot: the dot marks unsaved edits (mid-type, by design); this marks
/// something saved work needs watching for. Healthy is deliberately silent.
/// </summary>
public enum ProjectSaveHealth
{
    /// <summary>
    /// Saving shows while a write is in flight; Conflict, Failed and Unsafe stay until resolved.
    /// </summary>
    Healthy,
    Saving,
    Conflict,
    Failed,
    Unsafe
}
