
/*
 * The session tracker's lifecycle states: active, suspended or disposed.
 */
namespace Elvoro.AvaloniaUI.Shell;

public enum SessionTrackerLifecycle { Active, Suspended, Disposed }
