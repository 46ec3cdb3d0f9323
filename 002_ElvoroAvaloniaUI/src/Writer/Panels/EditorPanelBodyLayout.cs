/*
 * Lays out an editor body between two side panels in one of two modes: centred, where the body has
 * a set width with a panel gutter on each side, or split, where the body and a single panel share
 * the width by a fraction. Attach supplies the slots, and until it runs both RebuildArrangement
 * and ApplySizes do nothing. Slot changes and PanelsSuppressed go through Refresh, which rebuilds
 * the columns and then applies sizes. Resizing the control only reapplies sizes. Pointer grips
 * resize the body, a panel or the split boundary, sharing the drag-start fields, with _activeGrip
 * deciding which grip owns the current drag.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using System;
using Avalonia.Media;
using Elvoro.AvaloniaUI.Library.Views.SceneEditor;

namespace Elvoro.AvaloniaUI.Writer.Panels {
    public partial class EditorPanelBodyLayout : UserControl {
        /// <summary>
        /// Space kept for a panel grip on each side, used in SideReserve and GutterCapacity.
        /// </summary>
        private const double GripWidth = 8;
        /// <summary>
        /// Passed to ResolveSplitBoundary with the dragged body width, in the same units as that
        /// width.
        /// </summary>
        private const double SplitDetentTolerance = 12;
        private EditorPanelSlots? _slots;
        /// <summary>
        /// Move and release handlers ignore events unless their grip is this one, so only one drag
        /// runs at a time.
        /// </summary>
        private Control? _activeGrip;
        /// <summary>
        /// Recorded on press; each move works from these values plus the total pointer offset since
        /// the press, not from the last move.
        /// </summary>
        private double _dragStartX, _dragStartMeasure, _dragStartPanelWidth, _dragStartGutterCapacity;
        /// <summary>
        /// The body's share of the two star columns in split mode, kept between 0 and 1; it
        /// survives Refresh, so a rebuilt split keeps the dragged boundary.
        /// </summary>
        private double _dragStartBodyWidth, _splitBodyFraction = 0.5;
        /// <summary>
        /// Requested body width. AppliedBodyMeasure may shrink it to fit, but the request is kept,
        /// so widening the control gives the width back.
        /// </summary>
        private double _measure = 760;
        private double _leftPanelWidth = 320;
        private double _rightPanelWidth = 320;
        public static readonly StyledProperty<object?> BodyProperty = AvaloniaProperty.Register<EditorPanelBodyLayout, object?>(nameof(Body));
        public object? Body { get => GetValue(BodyProperty); set => SetValue(BodyProperty, value); }
        public double BodyMeasure { get => _measure; set => SetBodyMeasure(value); }
        public double MinBodyMeasure { get; set; } = 360;
        public double MaxBodyMeasure { get; set; } = 1400;
        public double PanelMinWidth { get; set; } = 200;
        public double PanelMaxWidth { get; set; } = 480;
        private bool _panelsSuppressed;
        public event EventHandler? BodyMeasureChanged;
        public event EventHandler? PanelWidthChanged;

        /// <summary>
        /// The measure grips get opposite signs so that dragging either grip outward widens the
        /// body.
        /// </summary>
        public EditorPanelBodyLayout() {
            InitializeComponent();
            WireMeasureGrip(PartMeasureGripLeft, -1);
            WireMeasureGrip(PartMeasureGripRight, +1);
            WirePanelGrip(PartLeftPanelGrip, EditorPanelSide.Left);
            WirePanelGrip(PartRightPanelGrip, EditorPanelSide.Right);
            WireSplitGrip();
            // A new width changes how much the body and gutters can take, so sizes are reapplied.
            SizeChanged += (_, _) => ApplySizes();
        }
        /// <summary>
        /// Hides both panel gutters without touching the slots, so the body alone is shown (focus
        /// mode, a review's overall mode) and clearing it brings back exactly what was open.
        /// </summary>
        public bool PanelsSuppressed {
            get => _panelsSuppressed;
            set {
                if (_panelsSuppressed == value) return;
                _panelsSuppressed = value;
                Refresh();
            }
        }
        public EditorPanelSlotView LeftSlot => PartLeftSlot;
        public EditorPanelSlotView RightSlot => PartRightSlot;
        public EditorPanelSlotView SlotOn(EditorPanelSide side) => side == EditorPanelSide.Left ? PartLeftSlot : PartRightSlot;
        public double PanelWidth(EditorPanelSide side) => side == EditorPanelSide.Left ? _leftPanelWidth : _rightPanelWidth;
        /// <summary>
        /// Stores the clamped width without raising PanelWidthChanged; Math.Clamp throws if
        /// PanelMinWidth exceeds PanelMaxWidth.
        /// </summary>
        public void SetPanelWidth(EditorPanelSide side, double width) {
            var clamped = Math.Clamp(width, PanelMinWidth, PanelMaxWidth);
            if (side == EditorPanelSide.Left) _leftPanelWidth = clamped; else _rightPanelWidth = clamped;
            ApplySizes();
        }
        /// <summary>
        /// Swaps in a new slot set: the default kind is the first entry of the subject's catalog,
        /// or null when that catalog is empty.
        /// </summary>
        public void Attach(EditorPanelSlots slots, EditorSubjectKind subject,
            IEditorPanelReferenceCatalog? references,
            Func<EditorPanelSide, EditorPanelKind, Control?>? aspectBoardResolver = null,
            EditorPanelAvailability availability = default) {
            ArgumentNullException.ThrowIfNull(slots);
            // Unhooking the old slots stops them from refreshing this layout after the switch.
            if (_slots != null) _slots.Changed -= OnSlotsChanged;
            _slots = slots;
            var catalog = EditorPanelCatalog.KindsFor(subject, availability);
            slots.DefaultKind = catalog.Count > 0 ? catalog[0] : null;
            slots.SplitDrivesPanel = EditorPanelCatalog.SplitDrivesPanel(subject);
            // Each view gets a resolver with its own side bound in, or null when no resolver was
            // given.
            PartLeftSlot.Attach(slots, EditorPanelSide.Left, subject, references,
                aspectBoardResolver == null ? null : kind => aspectBoardResolver(EditorPanelSide.Left, kind),
                availability);
            PartRightSlot.Attach(slots, EditorPanelSide.Right, subject, references,
                aspectBoardResolver == null ? null : kind => aspectBoardResolver(EditorPanelSide.Right, kind),
                availability);
            // Subscribes only after both views are attached, then lays out once straight away.
            slots.Changed += OnSlotsChanged;
            Refresh();
        }
        /// <summary>
        /// After this, Refresh and size changes do nothing until Attach is called again; the
        /// current arrangement stays on screen.
        /// </summary>
        public void Detach() {
            if (_slots != null) _slots.Changed -= OnSlotsChanged;
            _slots = null;
            PartLeftSlot.Detach();
            PartRightSlot.Detach();
        }
        public void Refresh() {
            RebuildArrangement();
            ApplySizes();
        }
        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change) {
            base.OnPropertyChanged(change);
            if (change.Property == BodyProperty)
                PartBodyHost.Content = change.NewValue;
        }
        private void OnSlotsChanged(object? sender, EventArgs e) { Refresh(); }
        /// <summary>
        /// The upper limit is MaxBodyMeasure rather than the fitted maximum, so _measure may exceed
        /// what fits and AppliedBodyMeasure trims it. Sizes are always reapplied, but the event
        /// fires only on a real change.
        /// </summary>
        private void SetBodyMeasure(double value) {
            var bounds = BodyMeasureBounds();
            var clamped = Math.Clamp(value, bounds.Min, Math.Max(bounds.Min, MaxBodyMeasure));
            var changed = Math.Abs(clamped - _measure) > double.Epsilon;
            _measure = clamped;
            ApplySizes();
            if (changed) BodyMeasureChanged?.Invoke(this, EventArgs.Empty);
        }
        private void RebuildArrangement() {
            var slots = _slots;
            if (slots == null) return;
            // Makes sure there are exactly three columns, which the arrange methods index
            // directly.
            if (PartArrangement.ColumnDefinitions.Count != 3) {
                PartArrangement.ColumnDefinitions.Clear();
                for (int i = 0; i < 3; i++)
                    PartArrangement.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
            }
            if (IsSplitArranged(slots))
                ArrangeSplit(slots);
            else
                ArrangeCentred();
        }
        /// <summary>
        /// GridSplit with its panel hidden or suppressed falls back to the centred arrangement.
        /// </summary>
        private bool IsSplitArranged(EditorPanelSlots slots)
            => slots.Layout == EditorPanelLayout.GridSplit && IsSlotShown(slots.SplitPanelSide);
        private bool IsSlotShown(EditorPanelSide side) => !_panelsSuppressed && SlotOn(side).IsVisible;
        /// <summary>
        /// Equal star columns on either side of an auto centre keep the body centred. The split
        /// grip sits in the centre column, but ApplySizes hides it in this mode.
        /// </summary>
        private void ArrangeCentred() {
            PartArrangement.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
            PartArrangement.ColumnDefinitions[1].Width = GridLength.Auto;
            PartArrangement.ColumnDefinitions[2].Width = new GridLength(1, GridUnitType.Star);
            PartLeftGutter.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
            PartRightGutter.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
            PartCentre.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
            Grid.SetColumn(PartLeftGutter, 0);
            Grid.SetColumn(PartCentre, 1);
            Grid.SetColumn(PartSplitGrip, 1);
            Grid.SetColumn(PartRightGutter, 2);
            PartLeftGutter.IsVisible = !_panelsSuppressed;
            PartRightGutter.IsVisible = !_panelsSuppressed;
        }
        /// <summary>
        /// The body and the one panel gutter stretch into the outer columns and the grip takes the
        /// auto middle; for example, BodySide Left puts the body in column 0 and the gutter in
        /// column 2.
        /// </summary>
        private void ArrangeSplit(EditorPanelSlots slots) {
            var panelSide = slots.SplitPanelSide;
            var panelGutter = panelSide == EditorPanelSide.Left ? PartLeftGutter : PartRightGutter;
            var hiddenGutter = panelSide == EditorPanelSide.Left ? PartRightGutter : PartLeftGutter;
            PartCentre.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;
            panelGutter.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;
            hiddenGutter.IsVisible = false;
            panelGutter.IsVisible = true;
            bool bodyIsLeft = slots.BodySide == EditorPanelSide.Left;
            PartArrangement.ColumnDefinitions[1].Width = GridLength.Auto;
            ApplySplitColumns(bodyIsLeft);
            Grid.SetColumn(PartCentre, bodyIsLeft ? 0 : 2);
            Grid.SetColumn(PartSplitGrip, 1);
            Grid.SetColumn(panelGutter, bodyIsLeft ? 2 : 0);
        }
        /// <summary>
        /// The body always gets the fraction: at 0.6 with the body on the left, column 0 is 0.6*
        /// and column 2 is 0.4*, and with the body on the right the two are swapped.
        /// </summary>
        private void ApplySplitColumns(bool bodyIsLeft) {
            // Also called from split-grip drags, which can arrive before the columns exist.
            if (PartArrangement.ColumnDefinitions.Count != 3) return;
            PartArrangement.ColumnDefinitions[0].Width =
                new GridLength(bodyIsLeft ? _splitBodyFraction : 1 - _splitBodyFraction, GridUnitType.Star);
            PartArrangement.ColumnDefinitions[2].Width =
                new GridLength(bodyIsLeft ? 1 - _splitBodyFraction : _splitBodyFraction, GridUnitType.Star);
        }
        /// <summary>
        /// Shows the grips for the current mode. In split mode, gutters, body and panels stretch.
        /// In centred mode, the body takes the applied measure and each shown panel is clamped to
        /// the gutter space.
        /// </summary>
        private void ApplySizes() {
            var slots = _slots;
            if (slots == null) return;
            bool split = IsSplitArranged(slots);
            PartMeasureGripLeft.IsVisible = !split;
            PartMeasureGripRight.IsVisible = !split;
            PartSplitGrip.IsVisible = split;
            PartLeftPanelGrip.IsVisible = !split && IsSlotShown(EditorPanelSide.Left);
            PartRightPanelGrip.IsVisible = !split && IsSlotShown(EditorPanelSide.Right);
            // Star lets a gutter fill its split column; Auto sizes it to its content when centred.
            var gutterWidth = split ? new GridLength(1, GridUnitType.Star) : GridLength.Auto;
            PartLeftGutter.ColumnDefinitions[0].Width = gutterWidth;
            PartRightGutter.ColumnDefinitions[1].Width = gutterWidth;
            if (split) {
                PartCentre.ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Star);
                // NaN clears the fixed width so the host can stretch.
                PartBodyHost.Width = double.NaN;
                ApplySplitPanelSize(PartLeftSlot);
                ApplySplitPanelSize(PartRightSlot);
            } else {
                PartCentre.ColumnDefinitions[1].Width = GridLength.Auto;
                PartBodyHost.Width = AppliedBodyMeasure();
                ApplyPanelSize(EditorPanelSide.Left);
                ApplyPanelSize(EditorPanelSide.Right);
            }
        }
        /// <summary>
        /// Only the lower bound is kept, so the panel fills whatever its split column gives it.
        /// </summary>
        private void ApplySplitPanelSize(EditorPanelSlotView slot) {
            slot.Width = double.NaN;
            slot.MinWidth = PanelMinWidth;
            slot.MaxWidth = double.PositiveInfinity;
        }
        /// <summary>
        /// Hidden slots keep their last sizing. The upper limit is PanelMaxWidth cut to the gutter
        /// capacity but never below PanelMinWidth: with 200 and 480 as the limits, a capacity of
        /// 150 gives 200 and 300 gives 300. The stored width is left alone, so more room restores
        /// it.
        /// </summary>
        private void ApplyPanelSize(EditorPanelSide side) {
            var slot = SlotOn(side);
            if (!IsSlotShown(side)) return;
            var max = Math.Max(PanelMinWidth, Math.Min(PanelMaxWidth, GutterCapacity()));
            slot.MinWidth = PanelMinWidth;
            slot.MaxWidth = max;
            slot.Width = Math.Clamp(PanelWidth(side), PanelMinWidth, max);
        }
        /// <summary>
        /// Because BodyMeasureBounds never returns a minimum above its maximum, this trims _measure
        /// to the fitted maximum, for example 1000 down to 800, and lifts it to the minimum.
        /// </summary>
        private double AppliedBodyMeasure() {
            var bounds = BodyMeasureBounds();
            var effectiveMin = bounds.Min;
            var effectiveMax = bounds.Max;
            return Math.Clamp(Math.Min(_measure, effectiveMax), effectiveMin, Math.Max(effectiveMin, effectiveMax));
        }
        private (double Min, double Max) BodyMeasureBounds() {
            // The wider side is counted twice so the centred body leaves equal room on both sides.
            // With one panel shown, a minimum of 200 and grips of 8, this gives 16 + 2 × 208 =
            // 432.
            double reserve = 16.0 + 2 * Math.Max(SideReserve(EditorPanelSide.Left), SideReserve(EditorPanelSide.Right));
            double max = DraftColumnWidthMath.ComputeMax(Bounds.Width, reserve, MinBodyMeasure, MaxBodyMeasure);
            // The minimum is capped at the maximum so the pair is always a valid range.
            return (Math.Min(MinBodyMeasure, max), max);
        }
        private double SideReserve(EditorPanelSide side) => IsSlotShown(side) ? PanelMinWidth + GripWidth : 0;
        /// <summary>
        /// Room left per side. For a width of 1400 and a measure of 760, (1400 − 760 − 16) / 2 − 8
        /// = 304, and it never goes below 0.
        /// </summary>
        private double GutterCapacity() => Math.Max(0, (Bounds.Width - AppliedBodyMeasure() - 16.0) / 2.0 - GripWidth);
        /// <summary>
        /// The offset is doubled because the centred body grows on both sides: dragging the right
        /// grip 20 to the right adds 40, and on the left grip the −1 sign means dragging left
        /// widens.
        /// </summary>
        private void WireMeasureGrip(Border grip, double measureSign) {
            grip.PointerPressed += (_, e) => {
                if (!e.GetCurrentPoint(grip).Properties.IsLeftButtonPressed) return;
                // Only the left button starts a drag, and capture keeps moves arriving after the
                // pointer leaves the grip.
                _activeGrip = grip; _dragStartX = e.GetPosition(this).X; _dragStartMeasure = AppliedBodyMeasure();
                e.Pointer.Capture(grip); e.Handled = true;
            };
            grip.PointerMoved += (_, e) => {
                if (!ReferenceEquals(_activeGrip, grip)) return;
                var dx = e.GetPosition(this).X - _dragStartX;
                SetBodyMeasure(_dragStartMeasure + measureSign * 2 * dx);
            };
            WireGripRelease(grip);
        }
        private void WirePanelGrip(Border grip, EditorPanelSide side) {
            grip.PointerPressed += (_, e) => {
                if (!e.GetCurrentPoint(grip).Properties.IsLeftButtonPressed) return;
                _activeGrip = grip;
                _dragStartX = e.GetPosition(this).X;
                _dragStartMeasure = AppliedBodyMeasure();
                _dragStartPanelWidth = SlotOn(side).Bounds.Width;
                _dragStartGutterCapacity = GutterCapacity();
                e.Pointer.Capture(grip); e.Handled = true;
            };
            grip.PointerMoved += (_, e) => {
                if (!ReferenceEquals(_activeGrip, grip)) return;
                var dx = e.GetPosition(this).X - _dragStartX;
                // Moving a left panel's grip right, or a right panel's grip left, widens that
                // panel; the change is doubled for the same centring reason as the measure grips.
                double proseDelta = side == EditorPanelSide.Left ? dx : -dx;
                double desiredPanelWidth = Math.Clamp(_dragStartPanelWidth + 2 * proseDelta, PanelMinWidth, PanelMaxWidth);
                var boardFloor = BodyMeasureBounds().Min;
                var (resolvedPanelWidth, resolvedMeasure) = EditorPanelColumnMath.ResolvePanelDragAgainstProse(
                    desiredPanelWidth, PanelMinWidth,
                    _dragStartGutterCapacity, _dragStartMeasure,
                    boardFloor);
                // The resolved width is clamped again to the panel limits, and PanelWidthChanged
                // fires on every move.
                var width = Math.Clamp(resolvedPanelWidth, PanelMinWidth, PanelMaxWidth);
                if (side == EditorPanelSide.Left) _leftPanelWidth = width; else _rightPanelWidth = width;
                SetBodyMeasure(resolvedMeasure);
                PanelWidthChanged?.Invoke(this, EventArgs.Empty);
            };
            WireGripRelease(grip);
        }
        /// <summary>
        /// Drags work in pixels of body width and then store the result as a fraction of the space
        /// beside the grip.
        /// </summary>
        private void WireSplitGrip() {
            PartSplitGrip.PointerPressed += (_, e) => {
                if (!e.GetCurrentPoint(PartSplitGrip).Properties.IsLeftButtonPressed) return;
                _activeGrip = PartSplitGrip;
                _dragStartX = e.GetPosition(this).X;
                _dragStartBodyWidth = PartCentre.Bounds.Width;
                e.Pointer.Capture(PartSplitGrip); e.Handled = true;
            };
            PartSplitGrip.PointerMoved += (_, e) => {
                if (!ReferenceEquals(_activeGrip, PartSplitGrip) || _slots == null) return;
                var total = PartArrangement.Bounds.Width - PartSplitGrip.Bounds.Width;
                // Before layout the width can be zero, and dividing by it below would be
                // meaningless.
                if (total <= 0) return;
                bool bodyIsLeft = _slots.BodySide == EditorPanelSide.Left;
                var dx = e.GetPosition(this).X - _dragStartX;
                // Both minimums are capped at half of the total so the clamp range stays valid:
                // with a total of 400, minimums of 360 and 200 both become 200, which pins the
                // body at 200.
                var minBody = Math.Min(MinBodyMeasure, total / 2);
                var minPanel = Math.Min(PanelMinWidth, total / 2);
                var newBodyWidth = Math.Clamp(_dragStartBodyWidth + (bodyIsLeft ? dx : -dx), minBody, total - minPanel);
                var resolved = EditorPanelColumnMath.ResolveSplitBoundary(newBodyWidth, total, SplitDetentTolerance);
                _splitBodyFraction = Math.Clamp(resolved / total, 0, 1);
                ApplySplitColumns(bodyIsLeft);
            };
            WireGripRelease(PartSplitGrip);
        }
        private void WireGripRelease(Border grip) {
            grip.PointerReleased += (_, e) => {
                if (!ReferenceEquals(_activeGrip, grip)) return;
                _activeGrip = null; e.Pointer.Capture(null);
            };
            // Losing capture also ends the drag, so a grip cannot stay active without a release.
            grip.PointerCaptureLost += (_, _) => { if (ReferenceEquals(_activeGrip, grip)) _activeGrip = null; };
        }
    }
}
