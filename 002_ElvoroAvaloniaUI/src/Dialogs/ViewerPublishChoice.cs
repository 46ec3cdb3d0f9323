using Elvoro.Viewer.Contracts;

namespace Elvoro.AvaloniaUI.Dialogs;

/// <summary>
/// The decision the Viewer publish dialog returns: which sections the package carries, and which
/// books it is limited to (null for the whole series).
/// </summary>
public sealed record ViewerPublishChoice(
    IReadOnlyCollection<ViewerSectionKind> IncludedSections,
    IReadOnlyCollection<Guid>? SelectedBookIds);
