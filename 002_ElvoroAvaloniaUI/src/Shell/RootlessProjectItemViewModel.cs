using System;
using System.Globalization;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Elvoro.AvaloniaUI.Composition;

namespace Elvoro.AvaloniaUI.Shell;

/// <summary>
/// One row of the start page's Unsaved or Recovered list: a project that lives in a store without
/// a folder of its own, with its open, move-to-folder and discard actions.
/// </summary>
public sealed class RootlessProjectItemViewModel : ViewModelBase
{
    private const string UntitledName = "Untitled project";

    internal RootlessProjectItemViewModel(
        RootlessStoreListing listing,
        Func<Task> open,
        Func<Task> moveToFolder,
        Func<Task> discard)
    {
        Listing = listing ?? throw new ArgumentNullException(nameof(listing));
        ArgumentNullException.ThrowIfNull(open);
        ArgumentNullException.ThrowIfNull(moveToFolder);
        ArgumentNullException.ThrowIfNull(discard);
        OpenCommand = new AsyncRelayCommand(open);
        MoveToFolderCommand = new AsyncRelayCommand(moveToFolder);
        DiscardCommand = new AsyncRelayCommand(discard);
    }

    /// <summary>
    /// The name a rootless project shows: its title, or "Untitled project" when it has none.
    /// </summary>
    public static string DisplayNameFor(string? projectTitle) =>
        string.IsNullOrWhiteSpace(projectTitle) ? UntitledName : projectTitle.Trim();

    internal RootlessStoreListing Listing { get; }

    public string Title => DisplayNameFor(Listing.ProjectTitle);

    /// <summary>The unsaved row's secondary line: when the project was last edited.</summary>
    public string Details => $"Not saved to a folder · edited {FormatWhen(Listing.LastEditedUtc)}";

    /// <summary>The recovered row's secondary line: when the salvaged copy was last edited.</summary>
    public string RecoveryDetails => $"Recovered copy · edited {FormatWhen(Listing.LastEditedUtc)}";

    public bool IsRecovered => Listing.Classification == RootlessStoreClassification.Recovered;

    public IAsyncRelayCommand OpenCommand { get; }

    public IAsyncRelayCommand MoveToFolderCommand { get; }

    public IAsyncRelayCommand DiscardCommand { get; }

    private static string FormatWhen(DateTimeOffset utc) =>
        utc.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);
}
