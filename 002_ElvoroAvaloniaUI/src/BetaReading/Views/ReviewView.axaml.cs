/*
 * Code-behind for the beta-reading review view. On binding, it gives the view model file-open and
 * file-save delegates backed by the window's storage provider, initializes the review surface, and
 * hooks the ambient renderer. On unbinding, it clears those delegates, closes any fullscreen
 * window and detaches the surface. The shell lookups expect the enclosing TopLevel to be a Window
 * whose DataContext is a MainWindowViewModel; if not, they yield null or skip their work.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Elvoro.AvaloniaUI.Composition;
using Elvoro.AvaloniaUI.Effects;
using Elvoro.AvaloniaUI.BetaReading.ViewModels;
using Elvoro.AvaloniaUI.Mvvm;
using Elvoro.AvaloniaUI.Shell;

namespace Elvoro.AvaloniaUI.BetaReading.Views;

/// <summary>Reader review content: a package-entry pane that becomes the shared review surface.</summary>
public partial class ReviewView : BoundViewControl<BetaReadingViewModel>
{
    /// <summary>
    /// Filter shared by all three dialogs, limiting them to *.thrv files.
    /// </summary>
    private static readonly FilePickerFileType PackageFileType = new("Elvoro review package")
    {
        Patterns = ["*.thrv"],
    };

    /// <summary>
    /// Holds at most one fullscreen review window; it is reset when that window closes or the view
    /// model is unbound.
    /// </summary>
    private Window? _fullscreenWindow;

    public ReviewView()
    {
        InitializeComponent();
        // Subscribed once per control in the constructor, not on each bind, so rebinding adds no
        // extra handlers.
        PartReviewSurface.FullscreenRequested += OnFullscreenRequested;
    }

    protected override void OnViewModelBound(BetaReadingViewModel vm)
    {
        // Each delegate assigned here is set back to null in OnViewModelUnbound.
        vm.ReviewProjectPickerDelegate = PickReviewProjectAsync;
        vm.ReviewerImportDelegate = PickReviewedPackageAsync;
        vm.ReviewerExportDelegate = ExportReviewedPackageAsync;
        // The factory may be null when no shell is found; it is passed on unchanged.
        PartReviewSurface.Initialize(vm, ResolveWindowFactory(), offerFullscreen: true);
        WireAmbientRenderer();
    }

    private void WireAmbientRenderer()
    {
        // When the pattern fails, PartFocusSurface keeps whatever DataContext it already had.
        if (TopLevel.GetTopLevel(this) is Window { DataContext: MainWindowViewModel shell })
        {
            PartFocusSurface.DataContext = new AmbientRendererHost(shell.AmbientRenderer);
        }
    }

    protected override void OnViewModelUnbound(BetaReadingViewModel vm)
    {
        vm.ReviewProjectPickerDelegate = null;
        vm.ReviewerImportDelegate = null;
        vm.ReviewerExportDelegate = null;
        // Closing raises the Closed handler, which also clears the field; the explicit reset
        // covers the case where no window was open.
        _fullscreenWindow?.Close();
        _fullscreenWindow = null;
        PartReviewSurface.Detach();
    }

    private async Task<string?> PickReviewProjectAsync()
    {
        var storage = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (storage is null) return null;

        var selected = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Review a Elvoro Story",
            AllowMultiple = false,
            FileTypeFilter = [PackageFileType],
        }).ConfigureAwait(true);
        // A cancelled dialog gives an empty list and yields null; TryGetLocalPath can also yield
        // null for a file with no local path.
        return selected.Count == 0 ? null : selected[0].TryGetLocalPath();
    }

    private async Task<string?> PickReviewedPackageAsync()
    {
        var storage = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (storage is null) return null;

        var selected = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Open Your Reviewed Package",
            AllowMultiple = false,
            FileTypeFilter = [PackageFileType],
        }).ConfigureAwait(true);
        return selected.Count == 0 ? null : selected[0].TryGetLocalPath();
    }

    /// <summary>
    /// Returns null when there is no storage provider or the save dialog is cancelled, and throws
    /// IOException when the chosen target has no local path. Otherwise it writes the bytes,
    /// replacing any existing file, and returns the path.
    /// </summary>
    private async Task<string?> ExportReviewedPackageAsync(byte[] packageBytes, string suggestedFileName)
    {
        ArgumentNullException.ThrowIfNull(packageBytes);
        var storage = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (storage is null) return null;

        var destination = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save Your Reviewed Package",
            SuggestedFileName = suggestedFileName,
            FileTypeChoices = [PackageFileType],
        }).ConfigureAwait(true);
        if (destination is null) return null;

        var destinationPath = destination.TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(destinationPath))
            throw new IOException("The export destination does not expose a local path.");
        await File.WriteAllBytesAsync(destinationPath, packageBytes).ConfigureAwait(true);
        return destinationPath;
    }

    private void OnFullscreenRequested(object? sender, EventArgs eventArgs)
    {
        // A repeat request brings the open window forward instead of creating a second one.
        if (_fullscreenWindow is { } existing)
        {
            existing.Activate();
            return;
        }

        // If any shell piece is missing, the request is ignored silently.
        if (Vm is null
            || TopLevel.GetTopLevel(this) is not Window owner
            || owner.DataContext is not MainWindowViewModel shell
            || ResolveWindowFactory() is not { } factory)
        {
            return;
        }

        var window = factory.CreateBetaReviewWindow(
            Vm, shell.Library.ThemeService, shell.AmbientRenderer, owner);
        _fullscreenWindow = window;
        // Clearing the field on close lets a later request build a fresh window.
        window.Closed += (_, _) => _fullscreenWindow = null;
    }

    /// <summary>Resolves the creation seam from the enclosing main window ViewModel.</summary>
    private IWindowFactory? ResolveWindowFactory() =>
        TopLevel.GetTopLevel(this) is Window { DataContext: MainWindowViewModel shell }
            ? shell.Peek.WindowFactory
            : null;
}
