using System.Threading;
using Avalonia.Controls;

namespace Elvoro.AvaloniaUI.Dialogs;

/// <summary>
/// Cancel leaves the on-disk bundle and the in-memory edits both as they are.
/// </summary>
public enum ProjectWriteConflictDecision { Cancel, SaveAs }

/// <summary>
/// The modal gate for <see cref="Elvoro.AppDomain.Library.LibraryWriteOutcome.Conflict"/>:
/// the on-disk bundle changed since this window loaded. Save-As is the sole
/// recovery affordance.
/// </summary>
public interface IProjectWriteConflictDialog
{
    /// <summary>
    /// Returns the user's choice between Save-As and cancelling.
    /// </summary>
    Task<ProjectWriteConflictDecision> ShowAsync(
        TopLevel owner, CancellationToken cancellationToken = default);
}
