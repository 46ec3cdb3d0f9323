/*
 * Code-behind for the Beta Reading view, whose constructor loads its XAML markup into this control
 * bound to BetaReadingViewModel.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Elvoro.AvaloniaUI.BetaReading.ViewModels;
using Elvoro.AvaloniaUI.Mvvm;

namespace Elvoro.AvaloniaUI.BetaReading.Views;

public partial class BetaReadingView : BoundViewControl<BetaReadingViewModel>
{
    public BetaReadingView()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
