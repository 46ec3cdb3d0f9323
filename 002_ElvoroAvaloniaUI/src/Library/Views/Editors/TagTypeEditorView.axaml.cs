/*
 * Avalonia user control whose content is defined entirely by its XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Elvoro.AvaloniaUI.Library.Views.Editors;

public partial class TagTypeEditorView : UserControl
{
    /// <summary>
    /// Loads that markup when the view is constructed.
    /// </summary>
    public TagTypeEditorView() => InitializeComponent();
}
