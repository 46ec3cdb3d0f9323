namespace Elvoro.AvaloniaUI.Analytics.ViewModels.TagPeek;

/// <summary>
/// The kind of entity a Reference Peek target names.
/// </summary>
public enum ReferencePeekTargetKind
{
    Tag,
    Note,
}
