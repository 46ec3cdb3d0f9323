/*
 * Marks whether a thread event comes from the plan, the manuscript, or both.
 */
namespace Elvoro.VisualCore.Analytics.Threads;

public enum ThreadEventSource
{
    Plan,
    Manuscript,
    Both,
}
