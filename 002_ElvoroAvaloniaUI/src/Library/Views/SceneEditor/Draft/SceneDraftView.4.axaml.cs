/*
 * Loads the view's markup, then assigns PartFormatStrip to SourceView's ShortcutsSlot.
 */
using Avalonia;
using Avalonia.Controls;

namespace Elvoro.AvaloniaUI.Library.Views.SceneEditor.Draft
{
    public partial class SceneDraftView : UserControl
    {
        public SceneDraftView()
        {
            InitializeComponent();

            // Must follow InitializeComponent, which loads the markup these named controls come
            // from.
            SourceView.ShortcutsSlot = PartFormatStrip;
        }
    }
}
