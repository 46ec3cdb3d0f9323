using System.Diagnostics.CodeAnalysis;
using Elvoro.Persistence.Assets;

namespace Elvoro.Persistence.Sqlite;

/// <summary>
/// A save result together with the verified asset files, if any.
/// </summary>
public sealed record ProjectStoreVerifiedSaveResult(
  ProjectStoreSaveResult SaveResult,
  VerifiedAssetFileSet? VerifiedAssets);
