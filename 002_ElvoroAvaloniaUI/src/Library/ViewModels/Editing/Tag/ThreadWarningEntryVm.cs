using Elvoro.Core.Ids;
using Avalonia.Media;
using Avalonia;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Editing.Tag;

/// <summary>Tag Detail warning for a thread scene, pair or resource.</summary>
public sealed record ThreadWarningEntryVm(string Message, SceneId? SceneId)
{
    /// <summary>
    /// Constant, so every warning row shows the same icon.
    /// </summary>
    public string IconKind => "warning";
}
