/*
 * Code-behind for a user control whose layout comes from its paired markup.
 */
using Avalonia.Controls;

namespace Elvoro.AvaloniaUI.Library.Views.SceneEditor.Beats;

public partial class BeatRelationRowView : UserControl
{
    public BeatRelationRowView()
    {
        // Builds the controls declared in markup; without it nothing renders.
        InitializeComponent();
    }
}
