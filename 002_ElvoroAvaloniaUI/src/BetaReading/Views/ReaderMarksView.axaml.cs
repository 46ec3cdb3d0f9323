using Avalonia.Controls;

namespace Elvoro.AvaloniaUI.BetaReading.Views;

public partial class ReaderMarksView : UserControl
{
    public ReaderMarksView()
    {
        InitializeComponent();
    }
}
