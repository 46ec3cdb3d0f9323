/*
 * Avalonia user control whose constructor only builds its markup-defined visual tree.
 */
using Avalonia.Controls;
using Elvoro.AvaloniaUI.Analytics.Views.Usage;

namespace Elvoro.AvaloniaUI.Analytics.Views.Stats
{
    public partial class TrendsAndStatsView : UserControl
    {
        public TrendsAndStatsView()
        {
            // Named child controls exist only after this call returns.
            InitializeComponent();
        }
    }
}
