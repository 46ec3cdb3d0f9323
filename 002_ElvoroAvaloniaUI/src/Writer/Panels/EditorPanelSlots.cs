namespace Elvoro.AvaloniaUI.Writer.Panels;

/// <summary>
///     The panel switcher on one editor, for as long as that editor is shown: the layout, which side the manuscript
///     sits on, and which panel occupies each side.
/// </summary>
public sealed class EditorPanelSlots
{
    /// <summary>
    /// Left before right, so ApplyOffer always settles the left side first.
    /// </summary>
    private static readonly EditorPanelSide[] Sides = [EditorPanelSide.Left, EditorPanelSide.Right];

    private EditorPanelSlot _left = EditorPanelSlot.Empty;
    private EditorPanelSlot _right = EditorPanelSlot.Empty;

    /// <summary>
    ///     What the writer has chosen for each side, as opposed to <see cref="_left" /> and <see cref="_right" />, what
    ///     is on screen. They part company when the chosen kind is not in the offer set
    ///     (<see cref="ApplyOffer" />).
    /// </summary>
    private EditorPanelSlot _leftChoice = EditorPanelSlot.Empty;

    /// <summary>
    /// Like _leftChoice, this can differ from _right after ApplyOffer; Place sets both together.
    /// </summary>
    private EditorPanelSlot _rightChoice = EditorPanelSlot.Empty;

    /// <summary>
    ///     The last occupied slot placed on either side, which the single-slot layout reopens when both sides are
    ///     empty.
    /// </summary>
    private EditorPanelSlot _lastContent = EditorPanelSlot.Empty;

    public EditorPanelLayout Layout { get; private set; }

    /// <summary>Which side the manuscript sits on in <see cref="EditorPanelLayout.GridSplit" />.</summary>
    public EditorPanelSide BodySide { get; private set; }

    /// <summary>The side that owns the panel slot in <see cref="EditorPanelLayout.GridSplit" />.</summary>
    public EditorPanelSide SplitPanelSide => BodySide == EditorPanelSide.Left
        ? EditorPanelSide.Right
        : EditorPanelSide.Left;

    /// <summary>The kind opened when the single-slot layout is entered with nothing to reopen.</summary>
    public EditorPanelKind? DefaultKind { get; set; }

    /// <summary>Whether leaving the single-slot layout clears every side.</summary>
    public bool SplitDrivesPanel { get; set; }

    public EditorPanelSlot Left => _left;

    public EditorPanelSlot Right => _right;

    /// <summary>Fires whenever what is shown or the layout changes.</summary>
    public event EventHandler? Changed;

    /// <summary>True once these slots have been marked as seeded, by <see cref="TrySeed" /> or <see cref="AdoptLayoutFrom" />.</summary>
    public bool IsSeeded { get; private set; }

    /// <summary>
    ///     The pair these slots were last seeded from or remembered as, in the form
    ///     <see cref="EditorPanelSelectionMemory.Format" /> writes.
    /// </summary>
    public string? SelectionMemo { get; set; }

    /// <summary>Marks these slots as seeded, and says whether they were not seeded before.</summary>
    public bool TrySeed()
    {
        if (IsSeeded)
        {
            return false;
        }

        IsSeeded = true;
        return true;
    }

    /// <summary>Whether <paramref name="side" /> has a slot on this editor at all in the current layout.</summary>
    public bool IsSlotOffered(EditorPanelSide side) => Layout == EditorPanelLayout.CentredProse || side == SplitPanelSide;

    public EditorPanelSlot SlotOn(EditorPanelSide side) => side == EditorPanelSide.Left ? _left : _right;

    /// <summary>The slot the writer chose for <paramref name="side" />.</summary>
    public EditorPanelSlot ChosenOn(EditorPanelSide side) => side == EditorPanelSide.Left ? _leftChoice : _rightChoice;

    /// <summary>
    ///     Opens exactly the pair given, placing each side as both shown and chosen; a side whose chosen kind is
    ///     unchanged keeps its subject id.
    /// </summary>
    public void ApplySelection(EditorPanelKind? left, EditorPanelKind? right)
    {
        // Non-short-circuit or, so the right side is applied even when the left already changed.
        var changed = ApplyChoice(EditorPanelSide.Left, left) | ApplyChoice(EditorPanelSide.Right, right);

        if (changed)
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    ///     Substitutes for a chosen kind the offer set no longer contains, and shows what the side should continue
    ///     with: the chosen kind when it is still there, the offer set's first kind when some other panel could be
    ///     shown, and <see cref="EditorPanelSlot.Empty" /> when the set is empty or nothing was chosen.
    /// </summary>
    public void ApplyOffer(IReadOnlyList<EditorPanelKind> offered)
    {
        ArgumentNullException.ThrowIfNull(offered);

        var changed = false;
        foreach (var side in Sides)
        {
            var substituted = Substitute(ChosenOn(side), offered);
            // Comparing with what is shown rather than chosen lets a withdrawn kind's substitute
            // be replaced again, and the choice restored, when the offer set changes back.
            if (substituted == SlotOn(side))
            {
                continue;
            }

            // Put on screen but not into the choice, so the remembered choice can return when the kind does.
            Display(side, substituted);
            changed = true;
        }

        if (changed)
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    private static EditorPanelSlot Substitute(EditorPanelSlot chosen, IReadOnlyList<EditorPanelKind> offered)
    {
        if (chosen.Kind is not { } kind)
        {
            return EditorPanelSlot.Empty;
        }

        if (offered.Contains(kind))
        {
            return chosen;
        }

        // Substitutes carry no subject id, so a withdrawn reference panel's target is not carried
        // to the substitute.
        return offered.Count > 0 ? new EditorPanelSlot(offered[0]) : EditorPanelSlot.Empty;
    }

    /// <summary>Applies one side's part of <see cref="ApplySelection" />, and reports whether anything for it had to change.</summary>
    private bool ApplyChoice(EditorPanelSide side, EditorPanelKind? kind)
    {
        var chosen = ChosenOn(side);
        // Keeping the chosen slot when the kind is unchanged preserves its subject id; a new kind
        // starts without one.
        var resolved = kind is { } requested
            ? requested == chosen.Kind ? chosen : new EditorPanelSlot(requested)
            : EditorPanelSlot.Empty;

        // Both chosen and shown must match; a side hidden by ApplyOffer is reset to the requested
        // pair.
        if (chosen == resolved && SlotOn(side) == resolved)
        {
            return false;
        }

        Place(side, resolved);
        return true;
    }

    /// <summary>Opens <paramref name="kind" /> on <paramref name="side" /> even when that kind is already open elsewhere.</summary>
    public void Show(EditorPanelSide side, EditorPanelKind kind, Guid? subjectId = null)
        => Assign(side, new EditorPanelSlot(kind, subjectId));

    /// <summary>Closes <paramref name="side" />.</summary>
    public void Close(EditorPanelSide side) => Assign(side, EditorPanelSlot.Empty);

    /// <summary>
    ///     Moves <paramref name="side" />'s open reference panel to another subject. Ignored when the side is closed or
    ///     shows a panel that is not a reference.
    /// </summary>
    public void RepointReference(EditorPanelSide side, Guid subjectId)
    {
        var slot = SlotOn(side);
        if (slot.Kind is not { } kind || !EditorPanelCatalog.IsReference(kind))
        {
            return;
        }

        // Goes through Place, so the new target also becomes the side's choice and the last
        // content.
        Assign(side, slot with { SubjectId = subjectId });
    }

    /// <summary>Exchanges the sides, so the panel the writer had on the right is the one they have on the left.</summary>
    public void Swap()
    {
        (_left, _right) = (_right, _left);
        (_leftChoice, _rightChoice) = (_rightChoice, _leftChoice);

        // In the single-slot layout the manuscript moves with the swap so the panel stays on the
        // side it was moved to.
        if (Layout == EditorPanelLayout.GridSplit)
        {
            BodySide = SplitPanelSide;
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void SetLayout(EditorPanelLayout layout)
    {
        if (Layout == layout)
        {
            return;
        }

        Layout = layout;
        if (layout == EditorPanelLayout.GridSplit)
        {
            // Entering the single-slot layout must leave at most one occupied side, opposite the
            // manuscript.
            CollapseToSingleSlot();
        }
        else if (SplitDrivesPanel)
        {
            // When the fixed alternative drives the panel, leaving the single-slot layout starts
            // with both sides empty; _lastContent is kept for the next collapse.
            ClearSlots();
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void ClearSlots()
    {
        _left = EditorPanelSlot.Empty;
        _right = EditorPanelSlot.Empty;
        _leftChoice = EditorPanelSlot.Empty;
        _rightChoice = EditorPanelSlot.Empty;
    }

    private void CollapseToSingleSlot()
    {
        var left = _left.IsOccupied;
        var right = _right.IsOccupied;

        // With both open, the panel on the manuscript's side is dropped and the other kept, so
        // BodySide need not change.
        if (left && right)
        {
            // Only one slot sits beside the manuscript, so the one on the manuscript's side is closed.
            Place(BodySide, EditorPanelSlot.Empty);
            return;
        }

        if (left)
        {
            // The manuscript moves to the side without a panel rather than closing the one open.
            BodySide = EditorPanelSide.Right;
            return;
        }

        if (right)
        {
            BodySide = EditorPanelSide.Left;
            return;
        }

        // Reopens the last occupied slot placed before falling back to DefaultKind; with neither
        // the layout shows the manuscript alone.
        var content = _lastContent.IsOccupied
            ? _lastContent
            : DefaultKind is { } kind ? new EditorPanelSlot(kind) : EditorPanelSlot.Empty;

        if (content.IsOccupied)
        {
            Place(SplitPanelSide, content);
        }
    }

    /// <summary>What the writer sees on a side, which <see cref="ApplyOffer" /> may set apart from what they chose.</summary>
    private void Display(EditorPanelSide side, EditorPanelSlot slot)
    {
        if (side == EditorPanelSide.Left)
        {
            _left = slot;
        }
        else
        {
            _right = slot;
        }
    }

    /// <summary>Shows <paramref name="slot" /> and remembers it as the side's choice.</summary>
    private void Place(EditorPanelSide side, EditorPanelSlot slot)
    {
        if (slot.IsOccupied)
        {
            // Empty slots never overwrite it, so closing a side does not lose what the single-slot
            // layout reopens.
            _lastContent = slot;
        }

        Display(side, slot);

        if (side == EditorPanelSide.Left)
        {
            _leftChoice = slot;
        }
        else
        {
            _rightChoice = slot;
        }
    }

    /// <remarks>An equal slot is not suppressed here: <see cref="Changed" /> fires on every assignment.</remarks>
    private void Assign(EditorPanelSide side, EditorPanelSlot slot)
    {
        Place(side, slot);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    ///     Takes over <paramref name="source" />'s layout, manuscript side, shown and chosen slots, last content and
    ///     selection memo, and marks these slots as seeded.
    /// </summary>
    public void AdoptLayoutFrom(EditorPanelSlots source)
    {
        ArgumentNullException.ThrowIfNull(source);

        // Self-adoption would change nothing and would still raise Changed, so it is skipped.
        if (source == this)
        {
            return;
        }

        Layout = source.Layout;
        BodySide = source.BodySide;
        _left = source._left;
        _right = source._right;
        _leftChoice = source._leftChoice;
        _rightChoice = source._rightChoice;
        _lastContent = source._lastContent;
        SelectionMemo = source.SelectionMemo;

        // Set so a later TrySeed returns false and the adopted layout is not overwritten by
        // remembered defaults.
        IsSeeded = true;

        Changed?.Invoke(this, EventArgs.Empty);
    }
}
