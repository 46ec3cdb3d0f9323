using System.Diagnostics.CodeAnalysis;
using Elvoro.Persistence.Assets;

namespace Elvoro.Persistence.Sqlite;

/// <summary>
/// The outcome of saving a project to the SQLite store.
/// </summary>
public sealed record ProjectStoreSaveResult(
  ProjectStoreSaveOutcome Outcome,
  long ExpectedGeneration,
  long? ActualGeneration,
  long PlannedMutationRevision,
  string? TechnicalFailure,
  Exception? Cause = null)
{
  /// <summary>
  /// Only the Success outcome counts; every other outcome value, whatever the generation numbers or
  /// failure text, reads as false.
  /// </summary>
  public bool IsSuccess
    => Outcome == ProjectStoreSaveOutcome.Success;
}
