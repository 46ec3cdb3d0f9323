/*
 * Two backup reasons: Periodic has the value 0, and Close is set to 2.
 */
namespace Elvoro.Persistence.Sqlite.Backups;

public enum ProjectBackupReason
{
    Periodic,
    Close = 2
}
