using Avalonia;
using Avalonia.Controls;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Scene;
using Elvoro.AvaloniaUI.Library.Views.SceneEditor.Draft;

namespace Elvoro.AvaloniaUI.Writer;

public partial class WriterSurfaceView : UserControl
{
    // When true (the default), the column is drawn as a page card with a
    // drop shadow. Hosts that want a flat column set it false.
    public static readonly StyledProperty<bool> WindowedProperty =
        AvaloniaProperty.Register<WriterSurfaceView, bool>(nameof(Windowed), true);

    public bool Windowed
    {
        get => GetValue(WindowedProperty);
        set => SetValue(WindowedProperty, value);
    }

    private DraftPaneViewModel? _pane;
    private bool _toolbarLifted;

    /// <summary>
    /// The Draft's format strip and doc chrome, detached at first
    /// <see cref="Initialize"/> so a host can show them in its own ribbon.
    /// Captured once. Non-null only when they were actually lifted.
    /// </summary>
    internal (Control FormatStrip, Control DocChrome)? LiftedToolbar { get; private set; }

    public WriterSurfaceView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Binds the shared Scene Draft pane and its status cluster. The first call
    /// also lifts the Draft's format strip and doc chrome out to
    /// <see cref="LiftedToolbar"/>; later calls only rebind the pane.
    /// </summary>
    public void Initialize(DraftPaneViewModel pane)
    {
        // A null pane throws before any state changes, leaving the previous binding intact.
        ArgumentNullException.ThrowIfNull(pane);
        _pane = pane;
        PartDraft.DataContext = pane;
        // Runs on every bind, so a pane rebound after Detach gets full document chrome back.
        PartDraft.SetReferenceOnlyDocumentChrome(false);
        // The toolbar is lifted at most once per view; if DetachToolbarForFocus returns null, the
        // flag stays false and the next Initialize tries again.
        if (!_toolbarLifted)
        {
            var tools = PartDraft.DetachToolbarForFocus();
            if (tools is not null)
            {
                LiftedToolbar = (tools.FormatStrip, tools.DocChrome);
                _toolbarLifted = true;
            }
        }
        // The status cluster binds WordCountText, suggestion count and the promotion nudge from
        // the same pane as the draft.
        PartStatusCluster.DataContext = pane;
    }

    /// <summary>Clears the pane so a re-hosted surface starts clean.</summary>
    public void Detach()
    {
        // LiftedToolbar is kept across Detach, so a re-hosted surface does not lift or capture the
        // toolbar again.
        _pane = null;
        PartDraft.DataContext = null;
        PartStatusCluster.DataContext = null;
    }

    public void CommitDraft() => PartDraft.CommitDraft();

    public void FocusProse() => PartDraft.FocusProse();

    internal DraftPaneViewModel? Pane => _pane;
}
