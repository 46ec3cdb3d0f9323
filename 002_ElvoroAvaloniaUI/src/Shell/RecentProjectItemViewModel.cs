using System;
using System.IO;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Elvoro.AvaloniaUI.Shell;

/// <summary>
/// One entry of the recent-projects list, keyed by the project's full path. A probe marks it
/// <see cref="IsMissing"/> when the project is positively gone; it can then be removed from the list.
/// </summary>
public sealed partial class RecentProjectItemViewModel : ViewModelBase
{
    [ObservableProperty]
    private bool _isMissing;

    public RecentProjectItemViewModel(string fullPath, Func<Task> open, Action prune)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fullPath);
        ArgumentNullException.ThrowIfNull(open);
        ArgumentNullException.ThrowIfNull(prune);
        FullPath = fullPath;
        OpenCommand = new AsyncRelayCommand(open);
        PruneCommand = new RelayCommand(prune);
    }

    public string FullPath { get; }

    /// <summary>The project folder's name, the trailing separator ignored.</summary>
    public string DisplayName => Path.GetFileName(Path.TrimEndingDirectorySeparator(FullPath)) is { Length: > 0 } name
        ? name
        : FullPath;

    public IAsyncRelayCommand OpenCommand { get; }

    /// <summary>Removes this entry from the recent list.</summary>
    public IRelayCommand PruneCommand { get; }
}
