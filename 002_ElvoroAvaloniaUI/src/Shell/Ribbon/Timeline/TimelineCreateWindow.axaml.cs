using Avalonia.Controls;

namespace Elvoro.AvaloniaUI.Shell.Ribbon.Timeline;

/// <summary>
/// The standalone <b>Create a timeline</b> window: the <see cref="TimelineCreatePanel"/> alone,
/// presenting the host's <see cref="TimelineChooserVm"/> (its DataContext). It closes when the
/// panel finishes.
/// </summary>
public partial class TimelineCreateWindow : Window
{
    public TimelineCreateWindow()
    {
        // Must run before the handler is attached, since CreatePanel is only assigned by
        // InitializeComponent.
        InitializeComponent();
        // The panel owns what happens when the user finishes (create the timeline, or cancel
        // back to the timelines list) — the window just goes with it.
        CreatePanel.CloseRequested += Close;
    }

    /// <summary>
    /// Creation starts on open rather than in the constructor, so a DataContext assigned after
    /// construction is used. Without a TimelineChooserVm as DataContext, nothing starts.
    /// </summary>
    protected override void OnOpened(System.EventArgs eventArgs)
    {
        base.OnOpened(eventArgs);
        // Starts creation on the chooser bound as DataContext.
        if (DataContext is TimelineChooserVm vm) vm.BeginCreation();
    }
}
