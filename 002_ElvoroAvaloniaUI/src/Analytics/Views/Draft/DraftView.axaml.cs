/*
 * Code-behind for a user control that only loads its markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Elvoro.AvaloniaUI.Analytics.Views.Draft;

public partial class DraftView : UserControl
{
    public DraftView()
    {
        InitializeComponent();
    }
}
