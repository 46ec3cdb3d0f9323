/*
 * Hosts the corkboard surface: ambient, grid, compositor and snippet layers stacked under a
 * pan/zoom camera, plus a floating text box for editing snippet and background text in place.
 * Pointer input arrives through base-class hooks and goes to the snippet layer, which raises edit,
 * context and failure events back here; those open the inline editor, build context or formatting
 * flyouts, or post status warnings. Attaching a view model pushes its camera and corkboard into
 * the layers and subscribes to settings. Detaching first commits any open edit against the
 * outgoing view model, then unsubscribes. Camera changes repaint the layers and move an open
 * editor so it stays over its target.
 */
using Avalonia;
using Elvoro.Core;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Elvoro.AppDomain.Corkboard;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Workspace.Support.Properties;
using Elvoro.AvaloniaUI.Canvas;
using Elvoro.AvaloniaUI.Canvas.Composition.Support;
using Elvoro.AvaloniaUI.Corkboard.Canvas.Composition;
using Elvoro.AvaloniaUI.Corkboard.Canvas.Layers;
using Elvoro.AvaloniaUI.Corkboard.ViewModels;
using Elvoro.AvaloniaUI.Dialogs;
using Elvoro.AvaloniaUI.Support;
using Elvoro.AvaloniaUI.Workspace.Rendering.Core;
using Elvoro.Commands.AppDomain.Snippets;
using Elvoro.AvaloniaUI.Shared.Flyouts;
using Elvoro.AvaloniaUI.Shared.Controls;
using Elvoro.Persistence.Assets;

namespace Elvoro.AvaloniaUI.Corkboard.Canvas;

/// <summary>
/// Corkboard canvas: the infinite pan/zoom surface hosting snippets, background
/// elements and their connections.
/// </summary>
public partial class CorkboardControl : InteractiveCanvasControl<CorkboardViewModel, CanvasLayer>, ICorkboardCanvas
{
    // Camera overlay commands: Fit zooms to the content, Reset restores the default view.
    private readonly ICanvasViewCommands _viewCommands;

    /// <summary>
    /// The base class reads this to drive its camera overlay; it returns the same instance the
    /// constructor hands to CameraOverlay, so both trigger the same Fit and Reset actions.
    /// </summary>
    protected override ICanvasViewCommands ViewCommands => _viewCommands;

    /// <summary>
    /// Holds the formatting flyout while it is open. It is cleared by the flyout's Closed handler,
    /// so it is non-null only while a flyout is showing.
    /// </summary>
    private Flyout? _backgroundFormattingFlyout;

    /// <summary>
    /// The snippet layer serves as the base class's content layer, so input and hit testing that
    /// the base class routes there reach the snippets.
    /// </summary>
    protected override CanvasLayer ContentLayer => _snippetLayer;

    // Compositor-backed painting for the corkboard content.
    private readonly CompositorContentVisual _contentVisual = new(
        () => new CorkboardContentHandler());

    /// <summary>
    /// Dot-grid backdrop. Its visibility follows the ShowCanvasGridDots setting, and it is
    /// invalidated on every camera change and corkboard push.
    /// </summary>
    private readonly GridShaderVisual _gridCanvas = new();

    /// <summary>
    /// The layer that owns snippets, background elements, connections, selection and placement
    /// tools. Most public members of this control forward to it. It is focusable so it can take
    /// keyboard input.
    /// </summary>
    private readonly SnippetLayer _snippetLayer = new()
    {
        IsHitTestVisible = true,
        Focusable = true,
    };

    /// <summary>
    /// Field initializers, including the ambient layer, run before this body, so BuildLayers can
    /// compose every layer. InitializeComponent must come first because BuildLayers looks up
    /// RootCanvas from the loaded markup.
    /// </summary>
    public CorkboardControl() : base(true)
    {
        // Loads the markup; without it the RootCanvas lookup in BuildLayers would find nothing.
        InitializeComponent();
        BuildLayers();
        // Keeps the cursor in step with the armed tool, switching to a crosshair while a placement
        // tool is active.
        _snippetLayer.PlacementToolChanged += SyncPlacementCursor;
        HookPointerRouting();
        // Camera is read when Fit or Reset is invoked rather than when the lambda is built, so the
        // commands act on whichever camera is current. With no camera they do nothing.
        _viewCommands = new CanvasViewCommands
        {
            Fit = () => Camera?.ZoomToFitCommand.Execute(null),
            Reset = () => Camera?.ResetViewCommand.Execute(null),
        };
        CameraOverlay.ViewCommands = _viewCommands;
    }

    /// <summary>
    /// Every layer that must track the control's size. The list matches the layers composed in
    /// BuildLayers.
    /// </summary>
    protected override IReadOnlyList<Control> SizedLayers =>
        _contentVisual is null
            ? [_ambientLayer, _gridCanvas, _snippetLayer]
            : [_ambientLayer, _gridCanvas, _contentVisual, _snippetLayer];

    /// <summary>
    /// Forwards the snippet layer's counter of snapshot pushes.
    /// </summary>
    internal int SnapshotPushCount => _snippetLayer.SnapshotPushCount;

    /// <summary>
    /// Created by a field initializer, so it already exists when the constructor calls BuildLayers.
    /// </summary>
    private readonly Elvoro.AvaloniaUI.Effects.AmbientEffectOverlay _ambientLayer = CreateBackgroundEffectLayer();

    /// <summary>
    /// Runs on each PlacementToolChanged. The cursor is set on both this control and the root
    /// canvas so the crosshair shows wherever the pointer is over the surface.
    /// </summary>
    private void SyncPlacementCursor()
    {
        var cursor = _snippetLayer.PlacementTool == CorkboardPlacementTool.None
            ? Cursor.Default
            : SnippetLayer.CrosshairCursor;
        Cursor = cursor;
        _rootCanvas.Cursor = cursor;
    }

    // Corkboard: no canvas-wide middle pan.
    protected override bool AllowMiddlePan => false;

    /// <summary>
    /// While a scene or background placement is armed, wheel zoom is switched off so the placement
    /// gesture stays in a stable view.
    /// </summary>
    protected override bool SuppressZoom =>
        _snippetLayer.IsPlacingScene || _snippetLayer.IsPlacingBackground;

    /// <summary>
    /// The same two placement modes stop the base class from capturing the pointer after a left
    /// press, which leaves the press to the snippet layer's placement handling.
    /// </summary>
    protected override bool SuppressCaptureAfterLeftPress =>
        _snippetLayer.IsPlacingScene || _snippetLayer.IsPlacingBackground;

    /// <summary>
    /// True while either an inline snippet edit or a background edit is open, which lets the base
    /// class tell when typing belongs to the text box.
    /// </summary>
    protected override bool IsTextEditingActive => _editingSnippet is not null || _editingBackground is not null;

    /// <summary>
    /// Custom accessors attach handlers directly to the snippet layer's event, so this control
    /// stores no subscriber list of its own.
    /// </summary>
    public event System.Action? SelectionChanged
    {
        add => _snippetLayer.SelectionChanged += value;
        remove => _snippetLayer.SelectionChanged -= value;
    }

    public event System.Action? PlacementToolChanged
    {
        add => _snippetLayer.PlacementToolChanged += value;
        remove => _snippetLayer.PlacementToolChanged -= value;
    }

    public Elvoro.AvaloniaUI.Corkboard.ViewModels.CorkboardPlacementTool PlacementTool => _snippetLayer.PlacementTool;

    public void EnterPlaceMode() => _snippetLayer.EnterPlaceMode();

    public void EnterBackgroundPlaceMode(CorkboardBackgroundElementKind kind) =>
        _snippetLayer.EnterBackgroundPlaceMode(kind);

    public bool CanArrange(CorkboardArrangeAction action) => _snippetLayer.CanArrange(action);

    public void ArrangeSelection(CorkboardArrangeAction action) => _snippetLayer.ArrangeSelection(action);

    /// <summary>
    /// Imports an image file chosen in the system file picker and adds it as an image snippet.
    /// </summary>
    public async Task PickAndAddImageAsync()
    {
        // Without a top-level window the picker has no owner, and without a bound pane there is
        // nowhere to import into, so both cases return before any dialog opens.
        var owner = TopLevel.GetTopLevel(this);
        // The target pane is captured before the await; if the pane changes while the
        // picker is open, the imported asset is retired instead of added.
        if (owner is null || PaneViewModel is not { } dispatchPane) return;
        // referenceInPlaceWhenNoRoot: true lets the import proceed when the pane has no project
        // root, and onNoProjectRoot is left null, so no extra callback runs in that case.
        var imported = await AssetImportService.ImportFromFileAsync(
            owner, dispatchPane.ProjectRoot,
            AssetKind.Image, onNoProjectRoot: null, referenceInPlaceWhenNoRoot: true,
            title: "Add image to corkboard",
            [PickerFileTypes.Images],
            dispatchPane.StatusNotifications);
        // A null result covers a cancelled picker as well as an import that produced no asset.
        if (imported is null) return;
        // Reference comparison against the pane captured before the await. If another view model
        // was bound meanwhile, the new asset must not land on a corkboard it was not picked for.
        if (PaneViewModel != dispatchPane)
        {
            // Retiring removes the orphaned import from intake using its id and local path, so the
            // file picked for a pane that is no longer bound does not linger.
            new AssetIntakeStore().TryRetire(imported.Id, imported.LocalPath);
            return;
        }

        // The snippet is added only when the pane accepts the asset registration; a false return
        // leaves the corkboard unchanged.
        if (dispatchPane.RegisterImportedAsset(imported))
            _snippetLayer.AddImageSnippet(imported);
    }

    /// <summary>
    /// Add an image snippet from a project image picked in a modal list (no OS dialog).
    /// </summary>
    public async Task AddImageFromAssetsAsync()
    {
        // The pane captured here supplies the asset list and, after the await, is checked against
        // the current binding.
        if (PaneViewModel is not { } dispatchPane) return;   // commit AND the show target
        var picked = await AssetPickerDialog.ShowAsync(TopLevel.GetTopLevel(this), dispatchPane.AvailableAssets);
        // A cancelled picker or a pane switch during the dialog drops the choice. Unlike the file
        // import, nothing needs retiring here because the picked asset already belongs to the
        // project.
        if (picked is null || PaneViewModel != dispatchPane) return;

        _snippetLayer.AddImageSnippet(picked);
    }

    /// <summary>
    /// Recolors the selection and then refreshes the inline editor's colors, so an editor that is
    /// open over a recolored snippet or element picks up the new palette at once.
    /// </summary>
    public void RecolorSelected(ItemColor color)
    {
        _snippetLayer.RecolorSelected(color);
        RefreshEditingChromeColor();
    }

    public void BeginConnect(Snippet snippet) => _snippetLayer.BeginConnect(snippet);

    public void BeginConnectMode() => _snippetLayer.BeginConnectMode();

    public void SelectAllSnippets() => _snippetLayer.SelectAll();

    public void SelectSnippet(Snippet snippet) => _snippetLayer.SelectOnly(snippet);

    public IReadOnlyCollection<Snippet> SelectedSnippets =>
        _snippetLayer.SelectedSnippets;

    public int SelectedBackgroundCount => _snippetLayer.SelectedBackgroundCount;

    public void DeleteSelectedSnippets() => _snippetLayer.DeleteSelected();

    public void DeleteConnection(SnippetConnection connection) => _snippetLayer.DeleteConnection(connection);

    /// <summary>
    /// Called after undo or redo so the snippet layer rebuilds from the restored corkboard state.
    /// </summary>
    public void RefreshAfterHistory()
    {
        _snippetLayer.Refresh();
    }

    /// <summary>
    /// Only the grid and snippet layer are redrawn after a resize.
    /// </summary>
    protected override void InvalidateAfterResize()
    {
        _gridCanvas.InvalidateVisual();
        _snippetLayer.InvalidateVisual();
    }

    // ---- pointer driving ------------------------------------------------

    protected override bool TryHandleRightPress(double worldX, double worldY)
    {
        // Cancelling an armed placement takes priority over any other right-press handling: scene
        // placement first, then background placement.
        if (_snippetLayer.IsPlacingScene)
        {
            _snippetLayer.CancelPlaceScene();
            return true;
        }

        if (_snippetLayer.IsPlacingBackground)
        {
            _snippetLayer.CancelBackgroundPlaceMode();
            return true;
        }

        // Otherwise the layer handles the press, which can raise one of the context events handled
        // below. Every path returns true, so the base class never processes a right press itself.
        _snippetLayer.HandleRightPress(worldX, worldY);
        return true;
    }

    /// <summary>
    /// ClickCount is passed on so the layer can tell single from double presses, for example a
    /// double press that leads to an edit request.
    /// </summary>
    protected override bool DispatchLeftPress(PointerPressedEventArgs e, double worldX, double worldY) =>
        _snippetLayer.HandleLeftPress(worldX, worldY, e.KeyModifiers, e.ClickCount);

    /// <summary>
    /// Lets the layer clear hover highlighting when the pointer leaves.
    /// </summary>
    protected override void OnHoverExit() => _snippetLayer.HandleHoverEnd();

    // Empty single-click pans; Shift keeps its box-select role on empty canvas.
    protected override bool ShouldPanFromEmpty(PointerPressedEventArgs e, double worldX, double worldY) =>
        e.ClickCount == 1 &&
        IsEmptyForPointerGestures(worldX, worldY) &&
        !e.KeyModifiers.HasFlag(KeyModifiers.Shift);

    /// <summary>
    /// Double-click zoom uses the same emptiness test, so double-clicking a snippet, or
    /// double-clicking while connecting or placing, does not zoom.
    /// </summary>
    protected override bool CanZoomOnDoubleClick(double worldX, double worldY) =>
        IsEmptyForPointerGestures(worldX, worldY);

    // An armed placement tool takes the press, so placing on empty canvas does not pan.
    private bool IsEmptyForPointerGestures(double worldX, double worldY) =>
        !_snippetLayer.IsConnecting && _snippetLayer.PlacementTool == CorkboardPlacementTool.None
        && _snippetLayer.IsEmptyAt(worldX, worldY);

    /// <summary>
    /// Presses on the header's own buttons, combo boxes, items and text are left to those controls;
    /// any other press on the header clears the canvas selection.
    /// </summary>
    private void OnHeaderPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Presses on interactive header controls and text keep their own handling.
        if (e.Source is Button or ComboBox or ComboBoxItem or TextBlock) return;
        _snippetLayer.ClearSelection();
    }

    // ---- canvas binding -------------------------------------------------

    protected override void OnViewModelAttached(CorkboardViewModel vm)
    {
        // The view model gets a handle to this canvas before anything else, so the history
        // notification that follows can already reach it.
        vm.AttachCanvas(this);

        // The camera is pushed before the corkboard, so the layers are repainted under the new
        // view.
        PushCamera(vm.Camera);
        PushCorkboard(vm);
        vm.NotifyHistoryChanged();

        // Paired with the unsubscribe in OnViewModelDetached, so a detached view model's settings
        // no longer reach this control.
        vm.Settings.Changed += OnSettingsChanged;
        // Applies the current grid-dots setting at once; the subscription above only reacts to
        // later changes.
        ApplyGridDotsSetting(vm);
    }

    private void ApplyGridDotsSetting(CorkboardViewModel vm) =>
        _gridCanvas.SetVisible(vm.Settings.Current.ShowCanvasGridDots);

    /// <summary>
    /// The event's settings argument is ignored; the value is re-read from whichever view model is
    /// bound now.
    /// </summary>
    private void OnSettingsChanged(Elvoro.AppDomain.Settings.UserSettings _)
    {
        if (PaneViewModel is { } vm)
            ApplyGridDotsSetting(vm);
    }

    /// <summary>
    /// Runs while the outgoing view model is still known and passes it explicitly, so a pending
    /// snippet text change is executed on that view model's command manager rather than on the next
    /// one.
    /// </summary>
    protected override void OnBeforeViewModelDetached(CorkboardViewModel vm) =>
        CommitInlineEdit(vm);

    protected override void OnViewModelDetached(CorkboardViewModel vm) =>
        vm.Settings.Changed -= OnSettingsChanged;

    /// <summary>
    /// Hands the view model's canvas state and corkboard to the snippet layer, then redraws the
    /// grid and layer and refreshes the compositor content so the new board appears at once.
    /// </summary>
    private void PushCorkboard(CorkboardViewModel vm)
    {
        _snippetLayer.CanvasState = vm.CanvasState;
        _snippetLayer.Corkboard = vm.Corkboard;
        _gridCanvas.InvalidateVisual();
        _snippetLayer.InvalidateVisual();
        _snippetLayer.RefreshCompositor();
    }

    protected override void OnViewModelPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only a replaced Corkboard needs a re-push. Other property changes are ignored here.
        if (e.PropertyName == nameof(CorkboardViewModel.Corkboard) && PaneViewModel is { } vm)
        {
            PushCorkboard(vm);
            // The history notification follows the push, matching the order used when a view model
            // is attached.
            vm.NotifyHistoryChanged();
        }
    }

    protected override void OnCameraChanged() => OnCameraReaction();

    /// <summary>
    /// Every camera move redraws the grid, repaints the snippet layer and requests an image budget
    /// sweep from the layer, since the visible area has changed.
    /// </summary>
    private void OnCameraReaction()
    {
        _gridCanvas.InvalidateVisual();
        _snippetLayer.RequestRepaint();
        _snippetLayer.RequestImageBudgetSweep();
        // An open editor sits in screen coordinates, so it is repositioned and rescaled to stay
        // over its target.
        if (_editingSnippet is not null || _editingBackground is not null)
            PositionInlineEditor();
    }

    // ---- context flyouts ------------------------------------------------

    // Right-clicking a snippet, connection or background element opens the shared
    // context flyout. The target is stamped on the view model (ContextSnippet /
    // ContextConnection), so the commands run through the view model.

    private static readonly (string Label, ZOrderAction Action)[] ZOrderMenuSpecs =
    [
        ("Bring to Front", ZOrderAction.BringToFront),
        ("Bring Forward", ZOrderAction.BringForward),
        ("Send Backward", ZOrderAction.SendBackward),
        ("Send to Back", ZOrderAction.SendToBack),
    ];

    /// <summary>
    /// A lazy iterator: nothing is built until AddRange enumerates it. IsEnabled is computed then,
    /// at menu-open time, and is not re-evaluated while the menu stays open.
    /// </summary>
    private IEnumerable<MenuItem> SnippetZOrderItems(Snippet snippet)
    {
        foreach (var (label, action) in ZOrderMenuSpecs)
        {
            // The lambda captures the snippet, so the chosen action applies to the right-clicked
            // snippet regardless of later selection changes.
            var item = ContextFlyouts.Item(label, () => _snippetLayer.ShiftSnippetZOrder(snippet, action));
            item.IsEnabled = _snippetLayer.CanShiftSnippetZOrder(snippet, action);
            yield return item;
        }
    }

    /// <summary>
    /// Mirrors SnippetZOrderItems for background elements, using the background z-order shift and
    /// its capability check.
    /// </summary>
    private IEnumerable<MenuItem> BackgroundZOrderItems(CorkboardBackgroundElement element)
    {
        foreach (var (label, action) in ZOrderMenuSpecs)
        {
            // Enabled only when the layer can perform the shift.
            var item = ContextFlyouts.Item(label, () => _snippetLayer.ShiftBackgroundZOrder(element, action));
            item.IsEnabled = _snippetLayer.CanShiftBackgroundZOrder(element, action);
            yield return item;
        }
    }

    // Arrange is offered on every corkboard element; each group is enabled only
    // when the current selection supports it.
    private static MenuItem ArrangeSelectionMenu(CorkboardViewModel viewModel)
    {
        // The three capability flags are read once, so the enabled state reflects the selection at
        // the moment the flyout is built.
        var aligns = viewModel.CanAlignSelection;
        var distributes = viewModel.CanDistributeSelection;
        var centersFrame = viewModel.CanCenterSelectionInFrame;
        return new MenuItem
        {
            Header = "Arrange",
            ItemsSource = new Control[]
            {
                Enabled(ContextFlyouts.Item("Align left", viewModel.AlignLeftCommand), aligns),
                Enabled(ContextFlyouts.Item("Center horizontally", viewModel.AlignHorizontalCenterCommand), aligns),
                Enabled(ContextFlyouts.Item("Align right", viewModel.AlignRightCommand), aligns),
                new Separator(),
                Enabled(ContextFlyouts.Item("Align top", viewModel.AlignTopCommand), aligns),
                Enabled(ContextFlyouts.Item("Center vertically", viewModel.AlignVerticalCenterCommand), aligns),
                Enabled(ContextFlyouts.Item("Align bottom", viewModel.AlignBottomCommand), aligns),
                new Separator(),
                Enabled(ContextFlyouts.Item("Distribute horizontally", viewModel.DistributeHorizontallyCommand), distributes),
                Enabled(ContextFlyouts.Item("Distribute vertically", viewModel.DistributeVerticallyCommand), distributes),
                new Separator(),
                Enabled(ContextFlyouts.Item("Center selection in frame", viewModel.CenterSelectionInFrameCommand), centersFrame),
            },
        };
    }

    /// <summary>
    /// Sets IsEnabled and returns the same item, so the flag can be applied inline inside the
    /// ItemsSource initializer.
    /// </summary>
    private static MenuItem Enabled(MenuItem item, bool isEnabled)
    {
        item.IsEnabled = isEnabled;
        return item;
    }

    /// <summary>The snippet body color picker — delegates to the shared host-aware picker.</summary>
    public Task<Color?> PickColorAsync(string title, Color initial) =>
        ColorPickerDialog.ShowAsync(title, initial, TopLevel.GetTopLevel(this));

    /// <summary>True only while this control is bound to the given corkboard view model.</summary>
    public bool IsBoundTo(CorkboardViewModel viewModel) => PaneViewModel == viewModel;

    /// <summary>
    /// The location argument is not read; ContextFlyouts.Show is given only this control and the
    /// entries.
    /// </summary>
    private void OnContextRequested(Snippet snippet, Point location)
    {
        if (PaneViewModel is not { } viewModel)
            return;

        // Stamped before the menu is built, so Connect and Delete, which are view-model commands,
        // act on this snippet.
        viewModel.ContextSnippet = snippet;

        // Order of the menu: Connect, Arrange, z-order group, then Delete after a separator.
        var entries = new List<Control>
        {
            ContextFlyouts.Item("Connect", viewModel.ConnectCommand),
            ArrangeSelectionMenu(viewModel),
            new Separator(),
        };
        entries.AddRange(SnippetZOrderItems(snippet));
        entries.Add(new Separator());
        entries.Add(ContextFlyouts.Item("Delete", viewModel.DeleteSnippetCommand));
        ContextFlyouts.Show(this, entries);
    }

    private void OnConnectionContextRequested(SnippetConnection connection, Point location)
    {
        if (PaneViewModel is not { } viewModel)
            return;

        // Stamped so RemoveConnectionCommand knows which connection to remove.
        viewModel.ContextConnection = connection;
        ContextFlyouts.Show(this, [ContextFlyouts.Item("Remove Connection", viewModel.RemoveConnectionCommand)]);
    }

    private void OnBackgroundContextRequested(CorkboardBackgroundElement element, Point location)
    {
        if (PaneViewModel is not { } viewModel)
            return;

        // Unlike the snippet menu, most of these entries call the layer directly rather than
        // view-model commands, so no context target is stamped on the view model.
        var entries = new List<Control>
        {
            ContextFlyouts.Item("Rename", () => OnBackgroundEditRequested(element)),
            ContextFlyouts.Item("Formatting…", () => Avalonia.Threading.Dispatcher.UIThread.Post(
                () => ShowBackgroundFormattingFlyout(element))),
            ArrangeSelectionMenu(viewModel),
            new Separator(),
        };
        // The z-order items target the right-clicked element through their captured lambdas.
        entries.AddRange(BackgroundZOrderItems(element));
        entries.Add(new Separator());
        // Delete runs the layer's deletion of the selected background elements, not a deletion
        // keyed to the element captured here.
        entries.Add(ContextFlyouts.Item("Delete", () => _snippetLayer.DeleteSelectedBackground()));
        ContextFlyouts.Show(this, entries);
    }

    // Manual formatting flyout — no SelectionChanged re-entry, no persistent toolbar.
    private void ShowBackgroundFormattingFlyout(CorkboardBackgroundElement element)
    {
        // Only one formatting flyout is kept; a second request hides the previous one first.
        _backgroundFormattingFlyout?.Hide();
        // Local copy of the style that the button handlers read and update, so successive clicks
        // build on each other: Bold false, then one click gives true, then a second click gives
        // false again.
        var current = element.TextStyle;

        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Margin = new Thickness(6),
        };

        var bold = new Button
        {
            Content = "B",
            FontWeight = FontWeight.Bold,
            Padding = new Thickness(9, 4),
            [ToolTip.TipProperty] = "Bold",
        };
        bold.Classes.Add("tool");
        bold.Classes.Add("toolbar-glyph");

        var italic = new Button
        {
            Content = "I",
            FontStyle = FontStyle.Italic,
            Padding = new Thickness(9, 4),
            [ToolTip.TipProperty] = "Italic",
        };
        italic.Classes.Add("tool");
        italic.Classes.Add("toolbar-glyph");

        // Preset sizes only. If the element's size is not one of them, SelectedItem matches no
        // entry and the box starts with no selection.
        var size = new ComboBox
        {
            ItemsSource = new[] { 12, 14, 18, 24, 32, 48, 72 },
            SelectedItem = current.FontSize,
            Width = 70,
            MinHeight = 28,
        };

        // Stores the new style in the captured local before sending it to the layer, so the next
        // handler starts from the style just applied.
        void Apply(CorkboardBackgroundTextStyle style)
        {
            current = style;
            _snippetLayer.StyleBackground(element, current);
        }

        bold.Click += (_, _) => Apply(current with { Bold = !current.Bold });
        italic.Click += (_, _) => Apply(current with { Italic = !current.Italic });
        // The equality guard skips a selection change that matches the current size, so selecting
        // the size already in effect sends no update.
        size.SelectionChanged += (_, _) =>
        {
            if (size.SelectedItem is int value && value != current.FontSize)
                Apply(current with { FontSize = value });
        };

        panel.Children.Add(bold);
        panel.Children.Add(italic);
        panel.Children.Add(size);

        // Four alignment buttons built from a table of icon, alignment and tooltip. Each one sets
        // the alignment outright instead of toggling it.
        foreach (var (icon, alignment, tip) in new[]
                 {
                     ("text-align-left", CorkboardTextAlignment.Left, "Align left"),
                     ("text-align-center", CorkboardTextAlignment.Center, "Align center"),
                     ("text-align-right", CorkboardTextAlignment.Right, "Align right"),
                     ("text-align-justify", CorkboardTextAlignment.Justify, "Justify"),
                 })
        {
            var button = new Button
            {
                Content = new PhosphorIcon { Icon = icon, FontSize = 14 },
                Padding = new Thickness(9, 4),
                [ToolTip.TipProperty] = tip,
            };
            button.Classes.Add("tool");
            button.Classes.Add("toolbar-glyph");
            button.Click += (_, _) => Apply(current with { Alignment = alignment });
            panel.Children.Add(button);
        }

        // Escape closes the flyout and marks the key handled so it does not also reach the canvas.
        panel.KeyDown += (_, args) =>
        {
            if (args.Key != Key.Escape)
                return;

            _backgroundFormattingFlyout?.Hide();
            args.Handled = true;
        };

        _backgroundFormattingFlyout = new Flyout
        {
            Content = panel,
            Placement = PlacementMode.Pointer,
        };
        // Clearing the field on close keeps it null whenever no flyout is showing, so the next
        // call's Hide has nothing stale to act on.
        _backgroundFormattingFlyout.Closed += (_, _) => _backgroundFormattingFlyout = null;
        // Shown at the pointer, the position of the right-click that opened the context menu.
        _backgroundFormattingFlyout.ShowAt(this, showAtPointer: true);
    }

    // ---- inline editor --------------------------------------------------

    internal static readonly Color Cream = Color.Parse("#e8d5b0");
    /// <summary>
    /// Assigned in BuildLayers from the markup's RootCanvas; the null-forgiving initializer relies
    /// on the constructor running BuildLayers before any use.
    /// </summary>
    private Avalonia.Controls.Canvas _rootCanvas = null!;

    /// <summary>
    /// The edit target is one of these two fields. EndInlineEdit clears both, and
    /// PositionInlineEditor prefers the snippet when choosing where to place the editor.
    /// </summary>
    private Snippet? _editingSnippet;
    private CorkboardBackgroundElement? _editingBackground;
    /// <summary>
    /// Text at the moment the edit opened. Commit compares against it to detect a change, and the
    /// snippet command also receives it as the previous text.
    /// </summary>
    private string _editStartText = string.Empty;
    private CanvasInlineTextEditor _editor = null!;

    private void BuildLayers()
    {
        // Requires the markup already loaded by InitializeComponent; the lookup's result is
        // assumed non-null.
        _rootCanvas = this.FindControl<Avalonia.Controls.Canvas>("RootCanvas")!;
        var c = _rootCanvas;
        // The layer list given here matches the four layers listed by SizedLayers.
        ComposeLayers(c, [_ambientLayer, _gridCanvas, _contentVisual, _snippetLayer]);
        // Links the compositor visual to the snippet layer, which refreshes it after corkboard
        // pushes.
        _snippetLayer.AttachContentVisual(_contentVisual);

        // No border, padding or minimum size on the text box itself; the surrounding border gets
        // its padding from PositionInlineEditor. Cream is only the starting color, since each edit
        // replaces foreground and caret brushes.
        var textBox = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Background = Brushes.Transparent,
            Foreground = new SolidColorBrush(Cream),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            MinHeight = 0,
            MinWidth = 0,
            VerticalContentAlignment = global::Avalonia.Layout.VerticalAlignment.Top,
            CaretBrush = new SolidColorBrush(Cream),
            SelectionBrush = new SolidColorBrush(Color.FromArgb(80, 255, 255, 255)),
        };

        _editor = new CanvasInlineTextEditor(textBox);
        // Enter commits and Escape cancels. With AcceptsReturn on, Shift+Enter still inserts a new
        // line.
        textBox.KeyDown += OnInlineEditorKeyDown;
        // Losing focus commits the edit through whichever view model is currently bound.
        textBox.LostFocus += (_, _) => CommitInlineEdit();
        // The wheel zooms the canvas instead of scrolling the text box.
        textBox.PointerWheelChanged += OnEditorWheel;
        // The editor's border goes on the root canvas as an overlay, above the composed layers.
        ComposeOverlay(c, _editor.Border);

        // Clicking the header, when present, clears the selection.
        if (this.FindControl<Border>("CorkboardHeader") is { } header)
            header.PointerPressed += OnHeaderPointerPressed;

        _snippetLayer.EditRequested += OnEditRequested;
        _snippetLayer.ContextRequested += OnContextRequested;
        _snippetLayer.ConnectionContextRequested += OnConnectionContextRequested;
        _snippetLayer.BackgroundEditRequested += OnBackgroundEditRequested;
        _snippetLayer.BackgroundContextRequested += OnBackgroundContextRequested;
        // Every layer event is wired once here; the layer lives as long as the control, so no
        // unsubscription is needed.
        _snippetLayer.CommandFailed += OnSnippetCommandFailed;
    }

    // Interaction the layer could not honor is reported as a status warning.
    private void OnSnippetCommandFailed(CommandError error) =>
        PaneViewModel?.StatusNotifications?.Warn(error.Message);

    /// <summary>
    /// Opens the inline editor over a background element, styling the text box to match the
    /// element's bold, italic and alignment.
    /// </summary>
    private void OnBackgroundEditRequested(CorkboardBackgroundElement element)
    {
        _editingBackground = element;
        _editStartText = element.Text;
        // Setting this tells the layer which element is under edit.
        _snippetLayer.EditingBackgroundElement = element;
        var textBox = _editor.TextBox;
        ApplyEditingBackgroundColor(element);
        textBox.FontWeight = element.TextStyle.Bold ? FontWeight.Bold : FontWeight.Normal;
        textBox.FontStyle = element.TextStyle.Italic ? FontStyle.Italic : FontStyle.Normal;
        // Left, and any value not listed, map to left alignment.
        textBox.TextAlignment = element.TextStyle.Alignment switch
        {
            CorkboardTextAlignment.Center => global::Avalonia.Media.TextAlignment.Center,
            CorkboardTextAlignment.Right => global::Avalonia.Media.TextAlignment.Right,
            CorkboardTextAlignment.Justify => global::Avalonia.Media.TextAlignment.Justify,
            _ => global::Avalonia.Media.TextAlignment.Left,
        };
        // Labels center their text vertically; every other kind is top-aligned.
        textBox.VerticalContentAlignment = element.Kind == CorkboardBackgroundElementKind.Label
            ? VerticalAlignment.Center
            : VerticalAlignment.Top;
        // Positioning happens before Show so the editor appears at the element's screen rectangle
        // and scaled font size.
        PositionInlineEditor();
        _editor.Show(element.Text);
        textBox.Focus();
        // All text is selected, so typing replaces the current text.
        textBox.SelectAll();
    }

    private void OnEditRequested(Snippet snippet)
    {
        // Clears any background target so positioning and commit treat this as a snippet edit.
        _editingBackground = null;
        _editingSnippet = snippet;
        _editStartText = snippet.Text;
        _snippetLayer.EditingSnippet = snippet;

        var textBox = _editor.TextBox;
        ApplyEditingSnippetColor(snippet);
        // Snippet text has no style options, so styling left over from a background edit is reset
        // to normal, left and top.
        textBox.FontWeight = FontWeight.Normal;
        textBox.FontStyle = FontStyle.Normal;
        textBox.TextAlignment = global::Avalonia.Media.TextAlignment.Left;
        textBox.VerticalContentAlignment = VerticalAlignment.Top;
        PositionInlineEditor();
        _editor.Show(snippet.Text);
        _editor.TextBox.Focus();
        _editor.TextBox.SelectAll();
    }

    /// <summary>
    /// Text, caret and selected-text brushes all use the layer's text brush for the snippet; the
    /// editor background takes the snippet's body color, falling back to gray when it does not
    /// parse.
    /// </summary>
    private void ApplyEditingSnippetColor(Snippet snippet)
    {
        var textBox = _editor.TextBox;
        textBox.Foreground = _snippetLayer.SnippetTextBrushFor(snippet);
        textBox.CaretBrush = textBox.Foreground;
        textBox.SelectionForegroundBrush = textBox.Foreground;
        _editor.Border.Background = BrushCache.GetSolidBrush(
            BrushCache.ParseColor(snippet.Color.BodyColor, Colors.Gray));
    }

    private void ApplyEditingBackgroundColor(CorkboardBackgroundElement element)
    {
        // The inline editor chrome follows the element's own palette.
        var textBox = _editor.TextBox;
        var body = BrushCache.ParseColor(element.Color.BodyColor, Colors.Gray);
        // Only frames get a tinted editor background, the body color at alpha 20 out of 255. Other
        // kinds stay transparent so the element shows through.
        _editor.Border.Background = element.Kind != CorkboardBackgroundElementKind.Frame
            ? Brushes.Transparent
            : BrushCache.GetSolidBrush(Color.FromArgb(20, body.R, body.G, body.B));
        // The element's highlight color serves as text color, falling back to white when it does
        // not parse.
        textBox.Foreground = BrushCache.GetSolidBrush(
            BrushCache.ParseColor(element.Color.Highlight, Colors.White));
        textBox.CaretBrush = textBox.Foreground;
        textBox.SelectionForegroundBrush = textBox.Foreground;
    }

    private void RefreshEditingChromeColor()
    {
        if (_editingSnippet is { } snippet) ApplyEditingSnippetColor(snippet);
        else if (_editingBackground is { } background) ApplyEditingBackgroundColor(background);
    }

    /// <summary>
    /// Zooms around the pointer position measured in snippet-layer coordinates, so the point under
    /// the cursor stays fixed. The camera change then triggers OnCameraReaction, which moves the
    /// editor.
    /// </summary>
    private void OnEditorWheel(object? sender, PointerWheelEventArgs e)
    {
        if (Camera is null)
            return;
        var pos = e.GetPosition(_snippetLayer);
        Camera.ZoomAt(e.Delta.Y, pos);
        // Marked handled so the text box does not also scroll its content.
        e.Handled = true;
    }

    private void OnInlineEditorKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && !e.KeyModifiers.HasFlag(KeyModifiers.Shift))
        {
            CommitInlineEdit();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            CancelInlineEdit();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Used by Enter and LostFocus, which commit through the currently bound view model.
    /// </summary>
    private void CommitInlineEdit()
    {
        CommitInlineEdit(PaneViewModel);
    }

    private void CommitInlineEdit(CorkboardViewModel? owner)
    {
        // Background renames go through the layer and run only when the text differs from the
        // starting text. A null Text counts as empty.
        if (_editingBackground is { } element)
        {
            var newText = _editor.TextBox.Text ?? string.Empty;
            if (_editStartText != newText)
                _snippetLayer.RenameBackground(element, newText);

            EndInlineEdit();
            return;
        }

        if (_editingSnippet is not { } snippet)
            return;

        var newSnippetText = _editor.TextBox.Text ?? string.Empty;
        // With no owner the changed snippet text is discarded, but the editor still closes below.
        if (_editStartText != newSnippetText && owner is not null)
        {
            // Executed through the owning view model's command manager.
            var owningCommandManager = owner.CommandManager;
            // The corkboard is passed as a lambda, so the command reads the owner's corkboard when
            // it runs rather than capturing it now.
            var result = owningCommandManager.Execute(new SnippetSetTextCommand(
                () => owner.Corkboard, snippet.Id, _editStartText, newSnippetText));
            // No-op failures produce no warning. Every other failure is shown as a status
            // warning, and the editor closes either way.
            if (!result.Success && result.Error is { Type: not Elvoro.Core.Support.Enums.CommandErrorType.NoOp } typedError)
                owner.StatusNotifications?.Warn(typedError.Message);
        }
        // Reached both after a successful change and when the text is unchanged, so the editor
        // always closes on commit.
        EndInlineEdit();
    }

    /// <summary>
    /// Closes without writing anything back. The guard makes a second Escape, with no edit open, a
    /// no-op.
    /// </summary>
    private void CancelInlineEdit()
    {
        if (_editingSnippet is null && _editingBackground is null)
            return;

        EndInlineEdit();
        // Repaints the layer now that it no longer has an editing target.
        _snippetLayer.InvalidateVisual();
    }

    /// <summary>
    /// Resets both targets and the layer's editing markers together, so the layer and this control
    /// agree that no edit is open.
    /// </summary>
    private void EndInlineEdit()
    {
        _editingSnippet = null;
        _editingBackground = null;
        _snippetLayer.EditingSnippet = null;
        _snippetLayer.EditingBackgroundElement = null;
        _editor.Hide();
    }

    /// <summary>
    /// Places and sizes the editor from the target's current screen rectangle and the camera scale.
    /// </summary>
    private void PositionInlineEditor()
    {
        if (Camera is null)
            return;

        var screenRect = _editingSnippet is not null
            ? _snippetLayer.GetSnippetScreenRect(_editingSnippet)
            : _editingBackground is not null
                ? _snippetLayer.GetBackgroundScreenRect(_editingBackground)
                : default;

        // A default rectangle means there is no target, so the editor is left where it is.
        if (screenRect == default)
            return;

        _editor.Reposition(screenRect);
        // Frames keep a fixed 8-pixel radius and labels are square. Snippets, where the background
        // kind is null, and any other background kind scale the radius with the camera: at scale
        // 1.5 the radius is 12.
        _editor.Border.CornerRadius = _editingBackground?.Kind switch
        {
            CorkboardBackgroundElementKind.Frame => new CornerRadius(8),
            CorkboardBackgroundElementKind.Label => new CornerRadius(0),
            _ => new CornerRadius(8 * Camera.Scale),
        };

        if (_editingBackground is { } backgroundElement)
        {
            // Background font size is derived by the layer from the camera scale and the element's
            // own size, so it matches the rendered text.
            _editor.TextBox.FontSize = SnippetLayer.BackgroundScreenFontSize(
                Camera.Scale, backgroundElement.TextStyle.FontSize);
            // Frame text sits near the top edge with no bottom padding; other elements get an even
            // 8-pixel inset. Neither value scales with zoom.
            _editor.Border.Padding = backgroundElement.Kind == CorkboardBackgroundElementKind.Frame
                ? new Thickness(10, 6, 10, 0)
                : new Thickness(8);
        }
        else
        {
            // Snippet text is 14 world units scaled by the camera: at scale 1.5 the font is 21 and
            // the padding 12.
            _editor.TextBox.FontSize = 1.0 * Camera.Scale * 14;
            _editor.Border.Padding = new Thickness(8 * Camera.Scale);
        }
        // Forces a new arrange pass so the changed padding and radius take effect before the next
        // frame.
        _editor.Border.InvalidateArrange();
    }

    internal CanvasInlineTextEditor? InlineTextEditorForTests => _editor;

    internal bool IsEditingSnippetForTests => _editingSnippet is not null;

    internal bool IsEditingBackgroundForTests => _editingBackground is not null;
}
