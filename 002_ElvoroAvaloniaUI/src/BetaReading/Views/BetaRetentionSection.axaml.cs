/*
 * Avalonia user control whose constructor only builds its paired markup.
 */
using Avalonia.Controls;

namespace Elvoro.AvaloniaUI.BetaReading.Views;

public partial class BetaRetentionSection : UserControl
{
    public BetaRetentionSection()
    {
        InitializeComponent();
    }
}
