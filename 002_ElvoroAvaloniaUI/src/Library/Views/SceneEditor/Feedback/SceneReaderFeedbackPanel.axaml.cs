/*
 * Avalonia user control whose layout comes entirely from its paired markup.
 */
using Avalonia.Controls;

namespace Elvoro.AvaloniaUI.Library.Views.SceneEditor.Feedback;

public partial class SceneReaderFeedbackPanel : UserControl
{
    public SceneReaderFeedbackPanel()
    {
        // Builds the markup content; named children exist only after this.
        InitializeComponent();
    }
}
