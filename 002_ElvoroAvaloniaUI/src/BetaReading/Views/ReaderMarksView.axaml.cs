using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Elvoro.AvaloniaUI.BetaReading.Views;

public partial class ReaderMarksView : UserControl
{
    public ReaderMarksView()
    {
        InitializeComponent();
    }

    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.5.0")]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
