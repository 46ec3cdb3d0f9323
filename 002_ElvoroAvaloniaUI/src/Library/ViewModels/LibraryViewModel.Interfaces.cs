using Elvoro.AvaloniaUI.Shared.Reordering;
using Elvoro.AvaloniaUI.Writer;
using Elvoro.AvaloniaUI.Writer.Panels;
using Elvoro.AvaloniaUI.Workspace.ViewModels;

namespace Elvoro.AvaloniaUI.Library.ViewModels;

public partial class LibraryViewModel : Elvoro.AvaloniaUI.Shared.ViewModels.UndoableViewModelBase, IBackgroundNoteReferenceCatalog, IHistoryViewModel, Elvoro.AvaloniaUI.Effects.IAmbientRendererSource, IEditorPanelReferenceCatalog, IReorderTarget, Elvoro.AvaloniaUI.Library.ViewModels.Editing.IFocusSceneSwitchHost
{
}
