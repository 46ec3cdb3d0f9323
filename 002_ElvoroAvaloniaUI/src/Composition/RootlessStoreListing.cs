using Elvoro.AvaloniaUI.Shell.Files;
using Elvoro.Persistence.Sqlite;

namespace Elvoro.AvaloniaUI.Composition;

/// <summary>Content-aware classification of a one-time rootless store.</summary>
internal sealed record RootlessStoreListing(
    UnfiledStoreLayout Layout,
    DateTimeOffset LastEditedUtc,
    RootlessStoreClassification Classification,
    string ProjectTitle);
