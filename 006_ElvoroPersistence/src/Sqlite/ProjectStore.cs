using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;
using Elvoro.Persistence.Sqlite.Backups;

namespace Elvoro.Persistence.Sqlite;

/// <summary>
/// Which committed area a record operation targets. <see cref="ProjectRecordArea.Live"/>
/// holds the project as its author left it (<c>source_id</c> 0); the recycle bin is
/// durable too (<c>source_id</c> 1).
/// </summary>
public enum ProjectRecordArea
{
    /// <summary>
    /// Stored as source_id 0; the numeric value of each member carries meaning in the database.
    /// </summary>
    Live,
    /// <summary>
    /// Stored as source_id 1; reordering these members would move records between areas.
    /// </summary>
    Recycle
}

/// <summary>
/// How a record save's <c>COMMIT</c> resolved. A failed <c>COMMIT</c> means
/// <i>either</i> SQLite left the transaction open (write lock still held, but the
/// commit itself was not attempted — refused or unanswered transaction-control
/// request) <i>or</i> it attempted and the outcome is unknown — the connection is
/// gone and the next store read decides truth. The outcome, never the raw
/// exception, is persistence's interpretation; the bad connection is closed before
/// the outcome is reported, and the caller starts a fresh store read.
/// </summary>
public enum ProjectStoreSaveOutcome
{
    /// <summary>
    /// The commit is durable and the session can go on writing.
    /// </summary>
    Success,
    /// <summary>
    /// The <c>COMMIT</c> was refused or carried no answer and is known not to have
    /// succeeded, so <i>this</i> writer's save did not happen. Nothing committed is
    /// damaged, the transaction itself is intact and still open, and the session's
    /// write lease is released by the failed <c>RollbackAsync</c> — the connection
    /// closes, SQLite rolls the open transaction back, and the next read lease is
    /// taken. The caller retries the write on a fresh connection; an already-coalesced
    /// save supersedes such a retry with newer content rather than letting this
    /// unsent content overwrite it.
    /// </summary>
    NotCommittedFailure,
    /// <summary>
    /// The save collided with another writer's committed change; nothing from this save is assumed
    /// committed.
    /// </summary>
    Conflict,
    /// <summary>
    /// The commit's outcome is unknown; the next store read determines what
    /// actually committed, and the caller starts a fresh save from that read.
    /// </summary>
    StoreUnavailable,
    /// <summary>
    /// A committed save advanced the project revision while <i>this</i> session was
    /// open, through a session handle no other writer holds. The commit is accepted —
    /// immediately durable and meant to be observed by later reads — but the project's
    /// identifier counter is open session state, so it does not absorb what another
    /// writer committed under a handle this one does not own, and a record admitted
    /// afterward would carry, prefix and all, an identifier that already names a record
    /// in the committed project. No connection is closed: the commit is not in doubt
    /// and its content is not uncertain. Every open record read holds a read lease, so
    /// a committed revision advances only through a write session and never inside a
    /// holder's read scope; what reaches here is this session's write unsafe. The
    /// caller discards the session, which writes nothing more, and starts a fresh write
    /// from a fresh store read; where the counter already trusted was in fact sufficient
    /// the fresh read resumes it and seeds nothing.
    /// </summary>
    UnsafeSession,
    /// <summary>
    /// The save failed with a storage error before any <c>COMMIT</c> was attempted, or its
    /// verified generation could not replace the canonical file; nothing from this save is
    /// committed and the store is not known to be unavailable.
    /// </summary>
    StorageFailed
}
