/*
 * Declares an Avalonia user control whose layout comes from its paired XAML markup.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Elvoro.AvaloniaUI.Library.Views.Editors;

public partial class MetricKeyEditorView : UserControl
{
    public MetricKeyEditorView()
    {
        // Without this call, the control shows none of its markup-defined content.
        InitializeComponent(true);
    }
}
