/*
 * The save scheduler's three lifecycle states: active, suspended or disposed.
 */
namespace Elvoro.AvaloniaUI.Shell.Files;

public enum SaveSchedulerLifecycle { Active, Suspended, Disposed }
