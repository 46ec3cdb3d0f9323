/*
 * Code-behind for a user control whose constructor only builds its paired markup via
 * InitializeComponent.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Elvoro.AvaloniaUI.BetaReading.ViewModels;

namespace Elvoro.AvaloniaUI.BetaReading.Views;

public partial class BetaFileDetailView : UserControl
{
    public BetaFileDetailView()
    {
        InitializeComponent();
    }
}
