namespace Elvoro.Persistence.Sqlite;

/// <summary>
/// What deleting a project's unfiled store amounted to at this instant, a
/// memory fact rather than project state — the retirement states have
/// no durable representation, so this names them only in the window before
/// they cease to exist.
/// </summary>
public enum UnfiledStoreRetirementOutcome
{
    /// <summary>
    /// The store was already absent — another app, or another instrument on
    /// this one machine, already removed it.
    /// </summary>
    AlreadyAbsent,
    /// <summary>
    /// The store existed at the named path and its removal succeeded; a store
    /// found at any other path is a different project's and was left alone.
    /// </summary>
    Removed,
    /// <summary>
    /// A confirmed marker opened the store and its live identifier matched,
    /// but the retirement has not been established — associated SQLite sidecar
    /// entries remain, at least one removal faulted, or removal did not leave
    /// the main file absent — and the store is unchanged.
    /// </summary>
    FailedUnchanged
}
