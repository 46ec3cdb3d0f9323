/*
 * Code-behind for the goals analytics section, a view typed to AnalyticsViewModel whose layout
 * comes from XAML.
 */
using Avalonia.Markup.Xaml;
using Elvoro.AvaloniaUI.Mvvm;
using Elvoro.AvaloniaUI.Analytics.ViewModels;

namespace Elvoro.AvaloniaUI.Analytics.Views.Goals
{
    public partial class GoalsSectionView : SectionRootControl<AnalyticsViewModel>
    {
        public GoalsSectionView() : base(false)
        {
            // Passing true makes the generated initializer load the paired XAML markup into this
            // control.
            InitializeComponent(true);
        }
    }
}
