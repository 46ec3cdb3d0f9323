/*
 * Runs the send-to-readers screen and keeps at most one timeline creation window open per view.
 * The create button opens that window over the view model's reader sheet creator, and later clicks
 * only bring it forward. On close, the window's handler detaches itself and clears the field, so
 * the next click opens a fresh window. A separate handler copies the composed reader instructions
 * to the clipboard.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Elvoro.AvaloniaUI.BetaReading.ViewModels;
using Elvoro.AvaloniaUI.Shell.Ribbon.Timeline;

namespace Elvoro.AvaloniaUI.BetaReading.Views;

/// <summary>
/// Client-stage view: form the cast, send the packages, wait.
/// </summary>
public partial class SendToReadersView : UserControl
{
    /// <summary>
    /// Null while no creation window is open. It is set before Show so that a repeat click finds
    /// it.
    /// </summary>
    private TimelineCreateWindow _openCreateWindow;

    public SendToReadersView()
    {
        InitializeComponent();

        CreateTimelineButton.Click += OnCreateTimelineRequested;
    }

    /// <summary>
    /// Opens the create-a-timeline window over the reader sheet
    /// timeline creator, or brings the already open one forward.
    /// </summary>
    private void OnCreateTimelineRequested(object sender, EventArgs eventArgs)
    {
        // Does nothing unless the data context is a BetaReadingViewModel with a non-null reader
        // sheet timeline creator.
        if (DataContext is not BetaReadingViewModel viewModel
            || viewModel.ReaderSheetTimelineCreator is not { } creator)
        {
            return;
        }

        if (_openCreateWindow != null)
        {
            _openCreateWindow.Activate();
            return;
        }

        var createWindow = new TimelineCreateWindow
        {
            DataContext = creator,
        };
        _openCreateWindow = createWindow;
        createWindow.Closed += OnCreateWindowClosed;

        // When the view has no Window as its top level, the window is shown without an owner.
        if (TopLevel.GetTopLevel(this) is Window owner)
        {
            createWindow.Show(owner);
        }
        else
        {
            createWindow.Show();
        }
    }

    /// <summary>
    /// Copies the reader instructions to the clipboard.
    /// </summary>
    private async void OnCopyReaderInstructionsClick(object sender, RoutedEventArgs eventArgs)
    {
        eventArgs.Handled = true;

        IClipboard clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        // If the view has no top level with a clipboard, nothing is copied.
        if (clipboard == null)
        {
            return;
        }

        await clipboard.SetValueAsync(
            Avalonia.Input.DataFormat.Text,
            BetaReaderBriefText.Compose());
    }

    private void OnCreateWindowClosed(object sender, EventArgs eventArgs)
    {
        if (sender is TimelineCreateWindow closedWindow)
        {
            closedWindow.Closed -= OnCreateWindowClosed;
        }

        _openCreateWindow = null;
    }
}
