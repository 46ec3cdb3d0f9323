using Avalonia.Controls;

namespace Elvoro.AvaloniaUI.BetaReading.Views;

public partial class BetaReviewSurfaceView : UserControl
{
}
