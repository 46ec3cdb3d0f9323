using Avalonia.Controls;

namespace Elvoro.AvaloniaUI.Analytics.Views.Goals;

/// <summary>
/// The Goals body of the Analytics tabbed view — daily word-count
/// goal + daily writing-time goal (both independent steppers), each
/// with its progress tiles and a per-day view with day paging.
/// </summary>
public partial class GoalsView : UserControl
{
    /// <summary>
    /// Both goal sections share TodayCommand and the day-paging commands, so they move through days
    /// together.
    /// </summary>
    public GoalsView()
    {
        // Builds the XAML tree; compiled bindings expect a GoalsViewModel DataContext.
        InitializeComponent();
    }
}
