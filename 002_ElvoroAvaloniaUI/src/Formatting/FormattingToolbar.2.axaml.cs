/*
 * Formatting toolbar user control whose constructor only loads its XAML-declared layout.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.VisualTree;
using Elvoro.AvaloniaUI.Dialogs;
using Elvoro.VisualCore.Text;

namespace Elvoro.AvaloniaUI.Formatting;

public partial class FormattingToolbar : UserControl
{
    public FormattingToolbar()
    {
        // Loads the XAML and fills the named control fields, which stay null until this runs.
        InitializeComponent();
    }
}
