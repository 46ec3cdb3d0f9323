
namespace Elvoro.AvaloniaUI.Composition;

/// <summary>What <see cref="ProjectLifecycleService.TryEmergencyFlush"/> was able to do.</summary>
public enum ProjectEmergencyFlushOutcome
{
    /// <summary>No unsaved project change existed, or the composition has no session.</summary>
    NothingToSave,

    /// <summary>The project file was unreachable on every candidate; no copy was written anywhere.</summary>
    Quarantined,

    /// <summary>
    /// The normal save landed the unsaved change in the project file itself.
    /// </summary>
    Saved,

    /// <summary>The normal save failed or was refused, but a recovery copy is safely on disk.</summary>
    SavedToRecoveryCopy,

    /// <summary>
    /// Neither the normal save nor a recovery copy could be written.
    /// </summary>
    Failed
}
