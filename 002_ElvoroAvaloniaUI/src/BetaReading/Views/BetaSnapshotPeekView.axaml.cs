/*
 * Scrolls the manuscript surface to a view model's starting offset, deferring the scroll until
 * after layout whenever a new data context arrives.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using Elvoro.AvaloniaUI.BetaReading.ViewModels;

namespace Elvoro.AvaloniaUI.BetaReading.Views;

public partial class BetaSnapshotPeekView : UserControl
{
    public BetaSnapshotPeekView()
    {
        InitializeComponent();
        // Each data context change queues a fresh scroll.
        DataContextChanged += (_, _) => QueueInitialScroll();
    }

    private void QueueInitialScroll()
    {
        if (DataContext is not BetaSnapshotPeekVm peek
            || peek.InitialScrollStart is null)
        {
            return;
        }

        // Loaded priority waits for layout, so the surface can scroll.
        Dispatcher.UIThread.Post(
            () =>
            {
                // Checked again because the data context may change before the callback runs.
                if (DataContext is BetaSnapshotPeekVm p
                    && p.InitialScrollStart is int offset)
                {
                    ManuscriptReadSurface.ScrollToOffset(offset);
                }
            },
            DispatcherPriority.Loaded);
    }
}
