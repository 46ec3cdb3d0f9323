/*
 * Code-behind that only loads the view's markup.
 */
using Avalonia.Controls;

namespace Elvoro.AvaloniaUI.Library.Views.Editors;

public partial class TraitKeyEditorView : UserControl
{
    public TraitKeyEditorView()
    {
        InitializeComponent();
    }
}
