using Avalonia.Controls;
using Elvoro.AvaloniaUI.Analytics.ViewModels;
using Elvoro.AvaloniaUI.Mvvm;

namespace Elvoro.AvaloniaUI.Analytics.Views;

/// <summary>
/// Full-page Analytics hub rendered inside the project workspace shell.
/// </summary>
public partial class AnalyticsView : SectionRootControl<AnalyticsViewModel>
{
}
