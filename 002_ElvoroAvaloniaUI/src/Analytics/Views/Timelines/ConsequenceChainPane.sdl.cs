using Avalonia.Controls;

namespace Elvoro.AvaloniaUI.Analytics.Views.Timelines;

/// <summary>
/// Container pane that hosts the dedicated Consequence Chain graph
/// (<see cref="ConsequenceChainGraphPane"/>). When no story endings are
/// available, it shows an empty-state message instead.
/// </summary>
public partial class ConsequenceChainPane : UserControl
{
    public ConsequenceChainPane()
    {
        // Loads the paired AXAML; the HasEndings bindings there toggle between the empty-state
        // text and the graph.
        InitializeComponent();
    }
}
