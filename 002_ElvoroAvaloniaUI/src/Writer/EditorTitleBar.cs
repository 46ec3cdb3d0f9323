/*
 * Avalonia title bar control that copies each of its styled properties onto a matching named child
 * control, working as a one-way bridge from bindings to the visual parts. OnPropertyChanged does
 * all of that copying, so a part keeps its initial state until its property first changes.
 * Pressing the title opens the switcher flyout, but only while ItemsSource is non-null. A
 * selection in that switcher is turned into an EntitySwitchRequested event and then cleared.
 * Renaming runs in two steps: BeginRename seeds the draft and opens the flyout, and the apply
 * button runs ApplyRenameCommand and closes it.
 */
using System;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Elvoro.AvaloniaUI.Shared.Picker;

namespace Elvoro.AvaloniaUI.Writer
{
    /// <summary>
    /// Writer title bar that hosts the document title, the project switcher, the
    /// prev/next arrows and the rename flyout.
    ///
    /// While there are items to switch between, clicking the title opens
    /// <see cref="Shared.Picker.EntityPickerControl"/> in single mode. Icon and text colors
    /// come from the <c>ChromeText*</c> resources. Picking a project raises
    /// <see cref="EntitySwitchRequested"/> with the picked entity.
    /// </summary>
    public partial class EditorTitleBar : UserControl
    {
        /// <summary>
        /// Shown in PartTitleText, where null is shown as an empty string.
        /// </summary>
        public static readonly StyledProperty<string> TitleProperty =
            AvaloniaProperty.Register<EditorTitleBar, string>(nameof(Title));

        /// <summary>
        /// Whether this is null or not decides if the title acts as a switcher trigger, including
        /// its caret and tooltip.
        /// </summary>
        public static readonly StyledProperty<System.Collections.IEnumerable> ItemsSourceProperty =
            AvaloniaProperty.Register<EditorTitleBar, System.Collections.IEnumerable>(nameof(ItemsSource));

        public static readonly StyledProperty<string> SwitcherPlaceholderProperty =
            AvaloniaProperty.Register<EditorTitleBar, string>(nameof(SwitcherPlaceholder));

        public static readonly StyledProperty<bool> ShowNavigationProperty =
            AvaloniaProperty.Register<EditorTitleBar, bool>(nameof(ShowNavigation));

        public static readonly StyledProperty<ICommand?> PreviousCommandProperty =
            AvaloniaProperty.Register<EditorTitleBar, ICommand?>(nameof(PreviousCommand));

        public static readonly StyledProperty<ICommand?> NextCommandProperty =
            AvaloniaProperty.Register<EditorTitleBar, ICommand?>(nameof(NextCommand));

        public static readonly StyledProperty<bool> CanRenameProperty =
            AvaloniaProperty.Register<EditorTitleBar, bool>(nameof(CanRename));

        /// <summary>
        /// BeginRename overwrites this with the current title each time the flyout opens, so any
        /// earlier draft is lost.
        /// </summary>
        public static readonly StyledProperty<string?> RenameDraftProperty =
            AvaloniaProperty.Register<EditorTitleBar, string?>(
                nameof(RenameDraft), defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

        public static readonly StyledProperty<ICommand?> ApplyRenameCommandProperty =
            AvaloniaProperty.Register<EditorTitleBar, ICommand?>(nameof(ApplyRenameCommand));

        public static readonly StyledProperty<double?> TitleFontSizeProperty =
            AvaloniaProperty.Register<EditorTitleBar, double?>(nameof(TitleFontSize));

        public static readonly StyledProperty<double?> TitleMinWidthProperty =
            AvaloniaProperty.Register<EditorTitleBar, double?>(nameof(TitleMinWidth));

        public static readonly StyledProperty<double?> TitleMaxWidthProperty =
            AvaloniaProperty.Register<EditorTitleBar, double?>(nameof(TitleMaxWidth));

        // Title line height as a multiple of the title font size.
        private const double TitleLineHeightRatio = 1.4;

        public EditorTitleBar()
        {
            // Must run before any Part field is touched, because the handlers and
            // ApplyTitleMetrics below read those fields.
            InitializeComponent();

            // The title doubles as the switcher trigger; it only reacts while there are
            // items to switch between.
            PartTitleButton.PointerPressed += OnTitlePressed;
            PartRenameApplyButton.Click += OnRenameApplyClick;
            PartSwitcher.PropertyChanged += OnSwitcherPropertyChanged;
            // Sets the line height from whatever font size the title text starts with, since
            // OnPropertyChanged only does this once TitleFontSize changes.
            ApplyTitleMetrics();
        }

        private void ApplyTitleMetrics()
        {
            // The line height is rounded up to a whole number. For example, a font size of 13
            // gives 13 × 1.4 = 18.2, which becomes 19.
            PartTitleText.LineHeight = Math.Ceiling(
                PartTitleText.FontSize * TitleLineHeightRatio);
        }

        /// <summary>Raised when the user picks another project from the switcher.</summary>
        public event EventHandler<EntitySwitchRequestedEventArgs>? EntitySwitchRequested;

        public string? Title
        {
            get => GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        /// <summary>Projects to switch between; null disables switching from the title.</summary>
        public System.Collections.IEnumerable? ItemsSource
        {
            get => GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public string? SwitcherPlaceholder
        {
            get => GetValue(SwitcherPlaceholderProperty);
            set => SetValue(SwitcherPlaceholderProperty, value);
        }

        /// <summary>Show the previous/next arrows.</summary>
        public bool ShowNavigation
        {
            get => GetValue(ShowNavigationProperty);
            set => SetValue(ShowNavigationProperty, value);
        }

        public ICommand? PreviousCommand
        {
            get => GetValue(PreviousCommandProperty);
            set => SetValue(PreviousCommandProperty, value);
        }

        public ICommand? NextCommand
        {
            get => GetValue(NextCommandProperty);
            set => SetValue(NextCommandProperty, value);
        }

        /// <summary>
        /// Show the rename button next to the title and allow <see cref="BeginRename"/>.
        /// </summary>
        public bool CanRename
        {
            get => GetValue(CanRenameProperty);
            set => SetValue(CanRenameProperty, value);
        }

        /// <summary>Title font size; null falls back to 20.</summary>
        public double? TitleFontSize
        {
            get => GetValue(TitleFontSizeProperty);
            set => SetValue(TitleFontSizeProperty, value);
        }

        public double? TitleMinWidth
        {
            get => GetValue(TitleMinWidthProperty);
            set => SetValue(TitleMinWidthProperty, value);
        }

        public double? TitleMaxWidth
        {
            get => GetValue(TitleMaxWidthProperty);
            set => SetValue(TitleMaxWidthProperty, value);
        }

        /// <summary>Inline rename draft; binds TwoWay by default.</summary>
        public string? RenameDraft
        {
            get => GetValue(RenameDraftProperty);
            set => SetValue(RenameDraftProperty, value);
        }

        public ICommand? ApplyRenameCommand
        {
            get => GetValue(ApplyRenameCommandProperty);
            set => SetValue(ApplyRenameCommandProperty, value);
        }

        /// <summary>
        /// Every branch pushes a single property into its part, and the sizing branches replace
        /// null with a fixed default. Only the property that changed is handled, so the other parts
        /// are left as they are.
        /// </summary>
        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            // The base call comes first so the change is fully recorded before the parts are
            // updated from it.
            base.OnPropertyChanged(change);

            if (change.Property == TitleProperty)
            {
                PartTitleText.Text = Title ?? string.Empty;
            }
            else if (change.Property == ItemsSourceProperty)
            {
                PartSwitcher.ItemsSource = ItemsSource;
                // Turning off hit testing as well as hiding the caret means the title cannot be
                // pressed at all while there is nothing to switch to.
                bool switchable = ItemsSource != null;
                PartTitleButton.IsHitTestVisible = switchable;
                PartTitleCaret.IsVisible = switchable;
                // The tooltip takes the placeholder as it is at this moment. A later
                // SwitcherPlaceholder change updates only the switcher, not this tooltip, until
                // ItemsSource changes again.
                ToolTip.SetTip(PartTitleButton, switchable ? SwitcherPlaceholder : null);
            }
            else if (change.Property == SwitcherPlaceholderProperty)
            {
                PartSwitcher.Placeholder = SwitcherPlaceholder;
            }
            else if (change.Property == ShowNavigationProperty)
            {
                PartPreviousButton.IsVisible = ShowNavigation;
                PartNextButton.IsVisible = ShowNavigation;
            }
            else if (change.Property == PreviousCommandProperty)
            {
                PartPreviousButton.Command = PreviousCommand;
            }
            else if (change.Property == NextCommandProperty)
            {
                PartNextButton.Command = NextCommand;
            }
            else if (change.Property == CanRenameProperty)
            {
                PartRenameButton.IsVisible = CanRename;
            }
            else if (change.Property == TitleFontSizeProperty)
            {
                // Null falls back to 20, and the line height is then recomputed: 20 × 1.4 = 28.
                // Without that call, the line height would keep following the old size.
                PartTitleText.FontSize = TitleFontSize ?? 20.0;
                ApplyTitleMetrics();
            }
            else if (change.Property == TitleMinWidthProperty)
            {
                // A null minimum width falls back to 240.
                PartTitleText.MinWidth = TitleMinWidth ?? 240.0;
            }
            else if (change.Property == TitleMaxWidthProperty)
            {
                // A null maximum width falls back to 360.
                PartTitleText.MaxWidth = TitleMaxWidth ?? 360.0;
            }
        }

        private void OnTitlePressed(object? sender, PointerPressedEventArgs e)
        {
            // This repeats the hit-test rule in code, so the handler does nothing without items
            // even if a press still gets through.
            if (ItemsSource == null)
            {
                return;
            }
            PartSwitcher.OpenFlyoutAt(PartTitleButton);
            // Marking the press handled stops it from bubbling on to parent controls after the
            // flyout opens.
            e.Handled = true;
        }

        private void OnSwitcherPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            // Only changes to the selected item matter here. The switcher raises this handler for
            // each of its property changes.
            if (e.Property != EntityPickerControl.SelectedItemProperty)
            {
                return;
            }
            // Single mode picked a project: clear the selection so the same one can be
            // picked again, then raise the switch request.
            if (PartSwitcher.SelectedItem is not IPickerEntity entity)
            {
                // Clearing the selection below raises this handler again with a null item, and
                // this check ends that second call without raising a second event.
                return;
            }
            // The picked entity is already held in the local variable, so clearing first does not
            // lose it.
            PartSwitcher.SelectedItem = null;
            EntitySwitchRequested?.Invoke(this, new EntitySwitchRequestedEventArgs(entity));
        }

        private void OnRenameApplyClick(object? sender, RoutedEventArgs e)
        {
            // The command is read once, so the same instance is both checked and executed even if
            // the property changes in between.
            var applyCommand = ApplyRenameCommand;
            if (applyCommand == null || !applyCommand.CanExecute(null))
            {
                // With no command, or one that refuses to run, the flyout stays open so the draft
                // can still be edited.
                return;
            }
            applyCommand.Execute(null);
            // The flyout is hidden only after a successful Execute, and the null check covers a
            // rename button that has no flyout.
            PartRenameButton.Flyout?.Hide();
        }

        /// <summary>
        /// Show the rename flyout with the current title, then focus and select its
        /// text box. Does nothing unless <see cref="CanRename"/> is set.
        /// </summary>
        public void BeginRename()
        {
            // This mirrors the rename button's visibility, so code cannot open the flyout when the
            // button is hidden.
            if (!CanRename)
            {
                return;
            }
            // The draft is seeded before the flyout is shown, so the box opens holding the current
            // title.
            RenameDraft = Title ?? string.Empty;
            PartRenameButton.Flyout?.ShowAt(PartRenameButton);
            // Focus and select-all are posted at Loaded priority rather than run directly. This
            // way they run after ShowAt returns and the flyout content has been set up.
            Dispatcher.UIThread.Post(() =>
            {
                PartRenameBox.Focus();
                PartRenameBox.SelectAll();
            }, DispatcherPriority.Loaded);
        }
    }
}
