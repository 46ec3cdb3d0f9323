namespace Elvoro.AvaloniaUI.Composition;

/// <summary>
/// What an emergency flush did (<see cref="ProjectLifecycleService.TryEmergencyFlush"/>), and where
/// the recovery copy went when the normal save could not land.
/// </summary>
public sealed record ProjectEmergencyFlushResult(ProjectEmergencyFlushOutcome Outcome, string? RecoveryCopyPath = null)
{
    public static ProjectEmergencyFlushResult NothingToSave { get; } = new(ProjectEmergencyFlushOutcome.NothingToSave);

    public static ProjectEmergencyFlushResult Quarantined { get; } = new(ProjectEmergencyFlushOutcome.Quarantined);

    public static ProjectEmergencyFlushResult Saved { get; } = new(ProjectEmergencyFlushOutcome.Saved);

    public static ProjectEmergencyFlushResult Failed { get; } = new(ProjectEmergencyFlushOutcome.Failed);
}
