using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Elvoro.AvaloniaUI.Library.Views.SceneEditor.Beats;

/// <summary>
/// Body of the beat editor: the inline title, the description editor in the
/// "write-surface" well, and the Connect section with the beat's tags, the
/// suggested tags and the relationships between tags.
/// </summary>
public partial class BeatShiftEditor : UserControl
{
    public BeatShiftEditor()
    {
        // Loads the paired XAML markup; named elements and bindings do not exist until this call
        // returns.
        InitializeComponent();
    }
}
