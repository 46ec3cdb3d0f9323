using Avalonia.Controls;
using Elvoro.AvaloniaUI.BetaReading.ViewModels;
using Elvoro.AvaloniaUI.Mvvm;

namespace Elvoro.AvaloniaUI.BetaReading.Views
{
    /// <summary>
    /// Results view — summary at top, then per-group summaries and per-persona cards.
    /// </summary>
    public partial class ResultsView : BoundViewControl<BetaReadingViewModel>
    {
    }
}
