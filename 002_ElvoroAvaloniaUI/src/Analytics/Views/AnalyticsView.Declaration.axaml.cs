using Elvoro.AvaloniaUI.Analytics.ViewModels;
using Elvoro.AvaloniaUI.Mvvm;

namespace Elvoro.AvaloniaUI.Analytics.Views;

/// <summary>
/// The Analytics view: a section rail beside the analytics sections
/// (Links, Arcs, Presence, Path, Details, Manuscript) over an ambient effect layer.
/// </summary>
public partial class AnalyticsView : SectionRootControl<AnalyticsViewModel>
{
}
