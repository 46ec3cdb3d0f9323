namespace Elvoro.AppDomain.Licensing;

/// <summary>
/// Phase 7 §13.3 — how this process was launched, distinct from the user's trial/license state.
/// </summary>
public enum AppLaunchMode
{
    /// <summary>Normal launch: the full app, subject to the trial/license gate decision as usual.</summary>
    Full,

    /// <summary>
    /// <c>Elvoro --export-docx</c>: a headless, in-process export-kernel run (and an e-signature
    /// certificate if one was requested). Owns none of the full app's posture — no licensing gate, no
    /// license check-in, no usage recording; parses its own argument vector; prints one status line to
    /// stdout/stderr; and exits with its run's own exit code. Only
    /// <see cref="LicenseStartupStatus.RequiresConnection"/> and a user-abandoned pre-run update
    /// download — input this process does not answer for — stop it earlier, as a mode-dedicated
    /// startup window that never touches the main workspace (launch-entitlement plan §6/§10).
    /// </summary>
    ExportOnly,
}
