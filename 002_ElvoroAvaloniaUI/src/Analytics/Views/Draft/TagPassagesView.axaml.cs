/*
 * Avalonia user control whose code-behind only loads its XAML-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Elvoro.AvaloniaUI.Analytics.Views.Draft;

public partial class TagPassagesView : UserControl
{
    /// <summary>
    /// InitializeComponent builds the visual tree from the paired markup.
    /// </summary>
    public TagPassagesView() => InitializeComponent();
}
