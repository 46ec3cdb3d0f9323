using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
namespace Elvoro.AvaloniaUI.Shell.Ribbon.Map;
public class MapTimelinePicker : UserControl
{
    public MapTimelinePicker()
    {
        InitializeComponent();
    }
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.5.0")]
    [ExcludeFromCodeCoverage]
    public void InitializeComponent([global::System.Diagnostics.CodeAnalysis.NotNull] bool loadXaml = true)
    {
        if (loadXaml)
        {
            global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        }
    }
}
