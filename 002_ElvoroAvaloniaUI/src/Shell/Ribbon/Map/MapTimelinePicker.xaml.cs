using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
namespace Elvoro.AvaloniaUI.Shell.Ribbon.Map;
public partial class MapTimelinePicker : UserControl
{
    public MapTimelinePicker()
    {
        InitializeComponent();
    }
}
