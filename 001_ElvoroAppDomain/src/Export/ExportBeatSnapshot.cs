namespace Elvoro.AppDomain.Export;

/// <summary>
/// Structural/descriptive data for one beat: its <see cref="Title"/> and
/// <see cref="Description"/>.
/// </summary>
public sealed record ExportBeatSnapshot(string Title, string Description);
