using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Controls.Presenters;
using Avalonia.VisualTree;
using Elvoro.AvaloniaUI.Interactivity;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing;
using Elvoro.AvaloniaUI.Library.Views.SceneEditor.Docking;
using Elvoro.AvaloniaUI.SceneReading;
using Elvoro.AvaloniaUI.Shared.Controls;
using Elvoro.AvaloniaUI.Shared.Picker;
using Elvoro.AvaloniaUI.TagReading;
using Elvoro.AvaloniaUI.Text.Rendering;

namespace Elvoro.AvaloniaUI.Writer.Panels;

/// <summary>
/// One writer-workspace panel cell: the <see cref="WriterCompanionPanel"/> shell plus the inner
/// control for its current content — one of an aspect board, the full-fidelity scene read view
/// of a scene, a note's reference board, or a tag's preview.
///
/// <para>The cell is a stable, <b>persistent</b> object, mounted once as a <c>DockingHost</c>
/// anchor. It subscribes to its <see cref="EditorPanelSlots"/> in <see cref="Attach"/> and
/// redraws itself when they change.</para>
///
/// <para>A reference panel leases the catalog's editor for its subject: the lease is kept while
/// the kind and id stay the same, and closed when the slot shows another entity, an aspect kind
/// or no subject, on <see cref="Detach"/>, and when the cell leaves the visual tree.</para>
///
/// <para>The header title bar names the subject of a reference panel, with a switcher over the
/// slot's candidates and previous/next arrows stepping the menu order; any pick repoints the slot
/// via <see cref="EditorPanelSlots.RepointReference"/>. A slot without a subject shows a choose
/// prompt, a subject that cannot be opened a missing-subject state.</para>
/// </summary>
public partial class EditorPanelSlotView : UserControl
{
    // The slot-kind picker: selects the slot's kind among the subject's kind choices.
    private readonly EntityPickerControl _kindPicker;

    // Subject title-bar state.
    private readonly EditorTitleBar _subjectTitleBar;
    private readonly StackPanel _kindLabel;
    private readonly PhosphorIcon _kindLabelIcon;
    private readonly TextBlock _kindLabelText;
    private readonly Button _swapButton;
    private EditorPanelSlots? _slots;
    private EditorPanelSide _side;
    private EditorSubjectKind _subject;
    private IEditorPanelReferenceCatalog? _referenceCatalog;
    private Func<EditorPanelKind, Control?>? _aspectBoardResolver;
    private bool _syncingKindPicker;
    private bool _boardDetached;

    // The slot-kind choices for this subject, in emit order.
    private IReadOnlyList<PanelKindChoice> _kindChoices = Array.Empty<PanelKindChoice>();

    // Entity prev/next nav: the current reference candidates, for the step commands' enablement.
    private IReadOnlyList<IIdentifiedPickerEntity> _referenceChoices =
        Array.Empty<IIdentifiedPickerEntity>();

    // The open reference view's leased editor; closed on jam change (keeping the lease when the
    // kind+id stayed the same), on unjam, and on detach.
    private EditorHistoryViewModelBase? _leasedEditor;

    // The kind+id the open reference view was opened for; null while no lease is open.
    private (EditorPanelKind Kind, Guid EntityId)? _leasedFor;

    // The current reference view's board (kind, subject, board): a re-render for the same kind
    // and subject reuses it instead of building a second one.
    private (EditorPanelKind Kind, Guid? SubjectId, Control Board)? _referenceBoard;

    // Title-bar navigation: the -1/+1 previous/next arrows stepping the entity switcher's menu
    // order; enablement reads the slot view's own state.
    private readonly CommunityToolkit.Mvvm.Input.RelayCommand _previousSubjectCommand;
    private readonly CommunityToolkit.Mvvm.Input.RelayCommand _nextSubjectCommand;

    public EditorPanelSlotView()
    {
        // Panel kind is a picker entry (EntityPickerControl, single mode) carried in the panel's
        // header band.
        _kindPicker = new EntityPickerControl
        {
            Mode = EntityPickerMode.Single,
            PreserveOrder = true,
            Placeholder = "Panel…",
            FlyoutMinWidth = 0,
            TriggerMinWidth = 0,
        };
        _subjectTitleBar = new EditorTitleBar
        {
            IsVisible = false,
            ShowNavigation = false,
            HorizontalAlignment = HorizontalAlignment.Left,
            TitleFontSize = 13.0,
            TitleMinWidth = 60.0,
            TitleMaxWidth = double.PositiveInfinity,
        };
        _kindLabel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 0, 0),
        };
        _kindLabelIcon = new PhosphorIcon { Width = 14, Height = 14 };
        _kindLabelText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };

        // The panel swap ⇄ — the shell's reserved trailing action: swaps this cell's content
        // (kind + subject) with the other panel.
        _swapButton = new Button { Classes = { "tool", "compact-control" }, Content = "⇄" };

        _kindChoices = Array.Empty<PanelKindChoice>();
        _referenceChoices = Array.Empty<IIdentifiedPickerEntity>();

        InitializeComponent();

        // Hover tip and accessible names.
        ToolTip.SetTip(_swapButton, "Swap with the other panel");
        AutomationProperties.SetName(_swapButton, "Swap panel");
        AutomationProperties.SetName(_kindPicker, "Panel content");
        AutomationProperties.SetName(_subjectTitleBar, "Panel subject");

        _previousSubjectCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(
            () => StepSubject(-1), () => CanStepSubject(-1));
        _nextSubjectCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(
            () => StepSubject(1), () => CanStepSubject(1));

        _subjectTitleBar.PreviousCommand = _previousSubjectCommand;
        _subjectTitleBar.NextCommand = _nextSubjectCommand;

        // The title bar's switcher: re-point the slot through the one RepointReference path.
        _subjectTitleBar.EntitySwitchRequested += OnSubjectSwitchRequested;

        // The read-only kind label: icon plus the kind's name.
        _kindLabel.Children.Add(_kindLabelIcon);
        _kindLabel.Children.Add(_kindLabelText);

        // The header band carries the kind picker, the swap on its trailing edge, and the
        // subject title bar.
        PartPanel.HeaderExtra = _kindPicker;
        PartPanel.HeaderTrailing = _swapButton;
        PartPanel.TitleExtra = _subjectTitleBar;

        // With no slots bound, the swap button does nothing.
        _swapButton.Click += (_, _) => _slots?.Swap();

        _kindPicker.PropertyChanged += OnKindPickerPropertyChanged;
    }

    /// <summary>The panel cell to mount once as a host root (a <c>DockingHost</c> anchor).</summary>
    public WriterCompanionPanel Panel => PartPanel;

    // Test probes.
    internal bool IsSwapButtonVisible => _swapButton.IsVisible;

    internal bool IsKindPickerOffered => PartPanel.HeaderExtra == _kindPicker;

    // The read-only kind label's text (null while the picker carries the header).
    internal string? KindHeaderLabel =>
        PartPanel.HeaderExtra == _kindLabel ? _kindLabelText.Text : null;

    /// <summary>The board currently set on the cell. Internal test probe.</summary>
    internal Control? BoardForTests => PartPanel.Board as Control;

    /// <summary>
    /// Bind this cell to a slot off the workspace's <see cref="EditorPanelSlots"/>. Call once,
    /// right after construction; the cell then tracks only its own slot's kind and subject.
    /// </summary>
    /// <param name="slots">The shared panel slots this cell reads from.</param>
    /// <param name="side">Which slot this cell renders.</param>
    /// <param name="subject">The workspace's subject kind, which decides the kind set.</param>
    /// <param name="referenceCatalog">Opens the reference kinds' editors, candidates and
    /// presentations.</param>
    /// <param name="aspectBoardResolver">The board for an <b>aspect</b> kind, invoked on every
    /// (re)build of the slot's board.</param>
    /// <param name="availability">Which optional panel kinds the subject offers.</param>
    public void Attach(EditorPanelSlots slots, EditorPanelSide side, EditorSubjectKind subject,
        IEditorPanelReferenceCatalog? referenceCatalog,
        Func<EditorPanelKind, Control?>? aspectBoardResolver = null,
        EditorPanelAvailability availability = default)
    {
        ArgumentNullException.ThrowIfNull(slots);

        // Drop any earlier subscription first, so a second Attach does not leave the cell handling
        // Changed twice.
        if (_slots is not null)
        {
            _slots.Changed -= OnSlotsChanged;
        }

        _slots = slots;
        _side = side;
        _subject = subject;
        _referenceCatalog = referenceCatalog;
        _aspectBoardResolver = aspectBoardResolver;

        _kindChoices = PanelKindChoice.For(subject, availability);
        _kindPicker.ItemsSource = _kindChoices;

        // The swap ⇄ is offered exactly when a subject offers more than one panel kind.
        _swapButton.IsVisible = _kindChoices.Count > 1;
        // The kind header is set before subscribing and rendering, so the first render already
        // finds the picker or label in place.
        ApplyKindHeader();

        slots.Changed += OnSlotsChanged;
        // Render once now, because Changed fires only on later edits to the slots.
        Render();
    }

    /// <summary>
    /// Unsubscribe from the slot and show nothing — the host calls this when this cell leaves the
    /// dock. Closes the leased reference editor.
    /// </summary>
    public void Detach()
    {
        if (_slots is not null)
        {
            _slots.Changed -= OnSlotsChanged;
        }

        _slots = null;
        _referenceChoices = Array.Empty<IIdentifiedPickerEntity>();

        // The cached board is forgotten along with the lease, so a later Attach builds a fresh
        // board instead of reusing one this cell no longer shows.
        _referenceBoard = null;
        ReleaseReferenceView();
        PartPanel.Board = null;

        IsVisible = false;
    }

    // The slot's kind header: the kind picker when the subject offers more than one kind;
    // otherwise a static label naming the only kind (the swap drops out with the switch).
    private void ApplyKindHeader()
    {
        if (_kindChoices.Count > 1)
        {
            PartPanel.HeaderExtra = _kindPicker;
            return;
        }

        // Zero choices leave an empty label with its icon hidden rather than an error.
        var only = _kindChoices.Count == 1
            ? _kindChoices[0]
            : null;

        _kindLabelIcon.Icon = only?.IconGlyph;
        _kindLabelIcon.IsVisible = only?.IconGlyph is not null;
        _kindLabelText.Text = only?.Name ?? string.Empty;
        AutomationProperties.SetName(_kindLabel, _kindLabelText.Text);
        PartPanel.HeaderExtra = _kindLabel;
    }

    private void OnKindPickerPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (_syncingKindPicker ||
            e.Property != EntityPickerControl.SelectedItemProperty ||
            _kindPicker.SelectedItem is not PanelKindChoice choice ||
            _slots is null)
        {
            return;
        }

        // Picking the kind the slot already shows is ignored, so the subject is not reset to null.
        if (_slots.SlotOn(_side).Kind == choice.Kind)
        {
            return;
        }

        // A kind change always clears the subject; the new kind starts at its choose prompt.
        _slots.Show(_side, choice.Kind, subjectId: null);
    }

    private void OnSlotsChanged(object? sender, EventArgs e) => Render();

    // The title-bar switcher's pick.
    private void OnSubjectSwitchRequested(object? sender, EntitySwitchRequestedEventArgs e)
    {
        if (e.Entity is not IIdentifiedPickerEntity identified || _slots is null)
        {
            return;
        }

        // Every switcher pick goes through RepointReference, the same path as the arrows; picks
        // that are not identified entities are ignored.
        _slots.RepointReference(_side, identified.EntityId);
    }

    private void StepSubject(int direction)
    {
        var index = CurrentSubjectIndex();
        // A subject not among the current candidates, or no subject at all, gives -1, and stepping
        // then does nothing.
        if (index < 0)
        {
            return;
        }

        // For example, with three candidates and the subject at index 2, +1 gives 3, which is out
        // of range, so nothing happens.
        var target = index + direction;
        if (target < 0 || target >= _referenceChoices.Count)
        {
            return;
        }

        _slots?.RepointReference(_side, _referenceChoices[target].EntityId);
    }

    private bool CanStepSubject(int direction)
    {
        if (_referenceChoices.Count == 0)
        {
            return false;
        }

        var index = CurrentSubjectIndex();
        if (index < 0)
        {
            return false;
        }
        var target = index + direction;
        return target >= 0 && target < _referenceChoices.Count;
    }

    private int CurrentSubjectIndex()
    {
        if (_slots is null)
        {
            return -1;
        }

        var subjectId = _slots.SlotOn(_side).SubjectId;
        if (subjectId is null)
        {
            return -1;
        }

        for (var i = 0; i < _referenceChoices.Count; i++)
        {
            if (_referenceChoices[i].EntityId == subjectId.Value)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Take this cell's mounted board out of its shell and mark the cell detached so re-renders do
    /// not mount a board again. Returns the detached board (null when none is mounted);
    /// <see cref="ReattachBoard"/> re-renders.
    /// </summary>
    public Control? DetachBoard()
    {
        var board = PartPanel.Board as Control;
        // While this flag is set, Render only hides the cell, so the handed-off board is not
        // mounted back here.
        _boardDetached = true;

        // Forget the cached reference board so a re-render rebuilds rather than matching a board
        // this cell has let go of.
        _referenceBoard = null;
        PartPanel.Board = null;
        IsVisible = false;
        return board;
    }

    /// <summary>
    /// Take back from a <see cref="DetachBoard"/> hand-off and re-render: a cell hides only while
    /// detached.
    /// </summary>
    public void ReattachBoard()
    {
        _boardDetached = false;
        // A cell with no slots does not render, so reattaching after Detach leaves it hidden.
        Render();
    }

    /// <summary>
    /// Redraw the board from the slot — for a subject edit that does not change the kind or id.
    /// </summary>
    public void RefreshContent() => Render();

    private void Render()
    {
        if (_slots is null)
        {
            return;
        }

        if (_boardDetached)
        {
            // The detached board was handed off; hold still until the cell re-attaches.
            IsVisible = false;
            return;
        }

        var slot = _slots.SlotOn(_side);
        var offered = _slots.IsSlotOffered(_side);

        // A slot that is not offered, or not occupied, hides the cell and leaves the board and
        // lease as they are.
        IsVisible = offered && slot.IsOccupied;
        if (!IsVisible)
        {
            return;
        }

        // IsOccupied is taken to mean Kind has a value; the cell is visible here only when the
        // slot is occupied.
        var kind = slot.Kind!.Value;
        var isReference = EditorPanelCatalog.IsReference(kind);

        // The header label reflects the shown kind.
        _syncingKindPicker = true;
        try
        {
            // A kind missing from the choices leaves the picker with no selection rather than
            // throwing.
            _kindPicker.SelectedItem = _kindChoices.FirstOrDefault(choice => choice.Kind == kind);
        }
        finally
        {
            _syncingKindPicker = false;
        }

        // Reference slots carry the subject title bar: the entity switcher over the catalog's
        // candidates, or a choose prompt when nothing is chosen; aspect slots hide it.
        _subjectTitleBar.IsVisible = isReference;
        if (isReference)
        {
            var choices = _referenceCatalog?.Choices(kind) ?? Array.Empty<IIdentifiedPickerEntity>();
            // The candidates are stored for the step commands, whose enablement reads them through
            // CurrentSubjectIndex.
            _referenceChoices = choices;
            var current = slot.SubjectId is { } subjectId
                ? choices.FirstOrDefault(choice => choice.EntityId == subjectId)
                : null;

            _subjectTitleBar.Title = current?.Name ?? $"Choose a {PanelKindChoice.NameFor(kind)}…";
            _subjectTitleBar.SwitcherPlaceholder = $"Switch {PanelKindChoice.NameFor(kind).ToLowerInvariant()}…";
            // An empty candidate list hands the title bar null rather than an empty list.
            _subjectTitleBar.ItemsSource = choices.Count > 0
                ? choices
                : null;

            // Prev/next arrows: offered where the menu has a second candidate; enablement
            // re-reads the slot through the command state.
            _subjectTitleBar.ShowNavigation = choices.Count > 1;
            // Enablement depends on the new candidates and the slot's subject, so it is re-queried
            // on every reference render.
            _previousSubjectCommand.NotifyCanExecuteChanged();
            _nextSubjectCommand.NotifyCanExecuteChanged();
        }
        else
        {
            _referenceChoices = Array.Empty<IIdentifiedPickerEntity>();
        }

        PartPanel.ShowPanelLabel = isReference;

        // An aspect kind closes any reference lease on the way to its resolved board.
        SetBoard(isReference
            ? BuildReferenceBoard(kind, slot.SubjectId)
            : ReleaseReferenceView(_aspectBoardResolver?.Invoke(kind)));
    }

    // Mount a board on this cell, first taking it off another panel that still holds it:
    // a control can have only one parent.
    private void SetBoard(Control? board)
    {
        // Skip the release when the board is already this cell's, so a re-render with a cached
        // board does not walk its ancestors.
        if (board is not null && PartPanel.Board != board)
        {
            ReleaseFromOtherPanel(board);
        }

        PartPanel.Board = board;
    }

    // Clear the board from the other panel that hosts it and let that panel's presenter drop
    // the child.
    private void ReleaseFromOtherPanel(Control board)
    {
        // The first companion panel up the tree is the board's current host; when that is this
        // cell, or there is none, there is nothing to take back.
        var panel = board.GetVisualAncestors().OfType<WriterCompanionPanel>().FirstOrDefault();
        if (panel is null || panel == PartPanel)
        {
            return;
        }

        var presenter = board.GetVisualParent() as ContentPresenter;
        if (panel.Board == board)
        {
            panel.Board = null;
        }

        // The presenter is read before the board is cleared, since clearing may unparent it;
        // updating it makes that panel drop the child so this cell can take it.
        presenter?.UpdateChild();
    }

    // A reference jam: lease the catalog editor the view will bind. A jam change away closes it
    // (keep-if-same on the pair); a different id opens a fresh one even when the kind repeats.
    private void LeaseReferenceView(EditorPanelKind kind, Guid entityId)
    {
        // Both the editor and the key must match; a repeated kind with a different id falls
        // through and opens a fresh lease.
        if (_leasedEditor is not null && _leasedFor == (kind, entityId))
        {
            return;
        }

        // Asking the catalog first lets it hand back the editor already held; only a different
        // instance makes the old one detach and the new one attach, so an unchanged lease never
        // sees a detach/attach pair.
        var leased = _referenceCatalog?.OpenReferenceEditor(kind, entityId);
        if (leased == _leasedEditor)
        {
            // The same leased instance stays open, but the recorded (kind, id) key must not go
            // stale while the editor is still held.
            _leasedFor = leased is null ? null : (kind, entityId);
            return;
        }

        // Detach the old editor before attaching the new one, so this cell never holds two
        // attached editors at once.
        _leasedEditor?.DetachView();
        _leasedEditor = leased;
        _leasedEditor?.AttachView();
        // A null lease leaves no key, so the next render for the same pair asks the catalog again
        // instead of matching a lease that never opened.
        _leasedFor = leased is null ? null : (kind, entityId);
    }

    // Close the open reference lease (jam change, unjam, or detach). Returns the board it is
    // passed, so an aspect board can pass through on its way to SetBoard.
    private Control? ReleaseReferenceView(Control? board = null)
    {
        _leasedEditor?.DetachView();
        _leasedEditor = null;
        _leasedFor = null;

        return board;
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        // Belt and suspenders for any detach path that doesn't go through Detach() /
        // a slot change: the cell would otherwise leak a lease.
        ReleaseReferenceView();

        base.OnDetachedFromVisualTree(e);
    }

    // Build (or re-present) the reference content for the slot's subject. The (kind, subject)
    // cache keeps a re-render from opening a second session; a new board has links and editor
    // navigation switched off.
    private Control BuildReferenceBoard(EditorPanelKind kind, Guid? subjectId)
    {
        // The cache matches on the pair with a nullable subject, so an empty slot's choose prompt
        // is reused too; only a non-null subject re-takes the lease below.
        if (_referenceBoard is { Kind: var cachedKind, SubjectId: var cachedSubject, Board: var board }
            && cachedKind == kind && cachedSubject == subjectId)
        {
            // The same (kind, subject): keep the board and re-take the lease.
            if (subjectId is { } cachedId)
            {
                LeaseReferenceView(kind, cachedId);
            }

            return board;
        }

        // A new board is built only on a cache miss, so links and editor navigation are switched
        // off once per board, not on every render.
        var content = BuildReferenceContent(kind, subjectId);
        content.SetValue(FormattedTextView.LinksEnabledProperty, false);
        EditorNavigation.SetIsEnabled(content, false);

        _referenceBoard = (kind, subjectId, content);
        return content;
    }

    // Content for a reference slot's subject: a choose prompt when no entity is picked, the
    // missing-subject state when the catalog cannot open it; the read view for a scene, the note
    // board for a note, the tag preview for a tag.
    private Control BuildReferenceContent(EditorPanelKind kind, Guid? subjectId)
    {
        if (subjectId is not { } id)
        {
            // Empty slot: nothing to lease; prompt for a pick.
            ReleaseReferenceView();
            return BuildChoosePrompt(kind);
        }

        // The lease is taken before the kind switch for every picked subject, including scene and
        // note boards that do not read the leased editor.
        LeaseReferenceView(kind, id);

        switch (kind)
        {
            case EditorPanelKind.Scene:
                {
                    var presentation = _referenceCatalog?.OpenScene(id);
                    return presentation is null
                        ? BuildMissingSubjectState(kind)
                        : new SceneReadView
                        {
                            Model = presentation,
                            ShowManuscript = true,
                            ShowTitle = false,
                        };
                }

            case EditorPanelKind.Note:
                return BuildNoteBoard(id);

            case EditorPanelKind.Tag:
                // The tag board reads the editor leased just above, so the lease has to happen
                // before this call; a failed lease falls back to the missing-subject state.
                return BuildTagBoard();

            default:
                return BuildMissingSubjectState(kind);
        }
    }

    private Control BuildNoteBoard(Guid noteId)
    {
        var board = new BackgroundNoteReferenceView();
        board.Show(_referenceCatalog?.OpenNote(noteId));
        return board;
    }

    // The tag panel's content: its leased editor's preview, bound without the identity banner.
    private Control BuildTagBoard()
    {
        // A missing lease gives the missing-subject state rather than an unbound preview.
        var preview = _leasedEditor;
        if (preview is null)
        {
            // The lease missed: greyed state awaiting repoint.
            return BuildMissingSubjectState(EditorPanelKind.Tag);
        }

        var content = new TagPreviewContentView { ShowIdentityBanner = false };
        content.Bind(StyledElement.DataContextProperty, new Avalonia.Data.Binding("Preview") { Source = preview });
        return content;
    }

    // Placeholder states: a dimmed message over an empty body.
    private static Control BuildChoosePrompt(EditorPanelKind kind) =>
        BuildPlaceholder($"Choose a {PanelKindChoice.NameFor(kind)}…");

    private static Control BuildMissingSubjectState(EditorPanelKind kind) =>
        BuildPlaceholder($"This {PanelKindChoice.NameFor(kind).ToLowerInvariant()} is no longer available.");

    private static Control BuildPlaceholder(string text)
    {
        var placeholder = new TextBlock { Text = text };
        placeholder.HorizontalAlignment = HorizontalAlignment.Left;
        placeholder.VerticalAlignment = VerticalAlignment.Top;
        placeholder.TextAlignment = TextAlignment.Left;
        placeholder.TextWrapping = TextWrapping.Wrap;
        placeholder.Margin = new Thickness(10, 8, 10, 8);
        placeholder.Opacity = 0.6;
        return placeholder;
    }
}
