namespace XamlMcp.Avalonia.Nodes;

/// <summary>
/// One window/popup lifecycle fact for the session journal.
/// </summary>
public readonly record struct TopLevelJournalEntry(string Kind, string TypeName, string? Name);
