using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Elvoro.AvaloniaUI.Licensing;

/// <summary>Standalone shell for installations with no valid license: shares and exports.</summary>
public sealed partial class ExportOnlyWindow : Window
{
    /// <summary>For the XAML loader and previewer; the app opens the window with its view model.</summary>
    public ExportOnlyWindow()
    {
        InitializeComponent();
    }

    public ExportOnlyWindow(ExportOnlyWindowViewModel viewModel) : this()
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        // Assigning here raises OnDataContextChanged, which wires the resolver.
        DataContext = viewModel;
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is ExportOnlyWindowViewModel vm)
        {
            // Runs on every assignment of a matching view model; any other or null context leaves
            // the previous resolver.
            vm.Shell.WindowResolver = () => this;
        }
    }

    protected override async void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        // A project named on the command line opens here, ready to export; without one the landing stays.
        if (DataContext is ExportOnlyWindowViewModel { Shell.StartupProjectPathOverride: not null } vm)
        {
            try { await vm.Shell.TryReopenLastProjectAsync(); }
            catch { }
        }
    }

}
