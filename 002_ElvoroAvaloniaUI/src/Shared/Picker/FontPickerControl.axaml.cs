using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Elvoro.AvaloniaUI.Mvvm;

namespace Elvoro.AvaloniaUI.Shared.Picker;

/// <summary>
/// A grouped, searchable font-family picker, the font analogue of
/// <see cref="ColorPickerControl"/>.
///
/// Reasoning recap: the list a page hands in (installed, optionally grouped) is often
/// the same every frame, so we never let it reach a <c>ListBox</c>. <see
/// cref="FontPickerGrouping.Build"/> owns the "which rows, in what order" step, and
/// <see cref="CollectionSync.SyncInPlace(ObservableCollection{FontPickerRow}, IReadOnlyList{FontPickerRow})"/>
/// mirrors that into the one private <see cref="Rows"/> collection the results
/// <c>ListBox</c> binds to, identity-preserving, so empty work on unchanged content
/// and one coherent update on a change.
///
/// A header row can never be the highlighted item: <see cref="ResetHighlight"/> walks
/// the rows past leading headers, the keyboard never lands on one either, and the
/// results list's item style disables and unfocuses header rows.
///
/// Each collection goes to the control as reference semantics (the same rule as
/// <c>ColorPickerControl</c>): a collection holds the binding's getter, and
/// setting-and-raising would hand the binding a fresh instance to disagree with. So
/// <see cref="Rows"/> is never replaced, only synced; <see cref="RecentFontFamilies"/>
/// stays OneWay because <see cref="FontPickerRecents"/> owns the MRU and mutates the
/// same collection in place itself.
///
/// The flyout's host reparents its content into a popup window of its own, so the
/// control's own template names (<c>SearchBox</c>, <c>ResultsList</c>) are looked up
/// through the content's <c>FindNameScope</c>.
/// </summary>
public partial class FontPickerControl : UserControl
{
    private const string OpenClass = "picker-open";

    private TextBox? _searchBox;
    private ListBox? _resultsList;
    /// <summary>
    /// Guards against the SelectionChanged that the control's own SelectedIndex writes raise.
    /// Without it every arrow-key move or rebuild would commit the row and close the dropdown.
    /// </summary>
    private bool _isProgrammaticSelection;
    private bool _isFlyoutOpen;

    /// <summary>
    /// Preview resolver for the results rows' font: null (the default font) for an
    /// empty or unparsable name, and the row's own family otherwise. Static and
    /// stateless, so one instance serves every row the template materialises.
    /// </summary>
    public static readonly IValueConverter PreviewFontFamilyConverter =
        new FuncValueConverter<string?, FontFamily?>(name => string.IsNullOrEmpty(name) ? null : SafeFontFamily(name));

    public static readonly StyledProperty<string?> SelectedFontFamilyProperty =
        AvaloniaProperty.Register<FontPickerControl, string?>(nameof(SelectedFontFamily), string.Empty,
            defaultBindingMode: BindingMode.TwoWay);

    public static readonly StyledProperty<IEnumerable?> RecentFontFamiliesProperty =
        AvaloniaProperty.Register<FontPickerControl, IEnumerable?>(nameof(RecentFontFamilies),
            defaultBindingMode: BindingMode.OneWay);

    public static readonly StyledProperty<string?> SearchTextProperty =
        AvaloniaProperty.Register<FontPickerControl, string?>(nameof(SearchText), string.Empty);

    public static readonly StyledProperty<bool> ShowAppDefaultProperty =
        AvaloniaProperty.Register<FontPickerControl, bool>(nameof(ShowAppDefault), true);

    public static readonly StyledProperty<bool> IsEmptyProperty =
        AvaloniaProperty.Register<FontPickerControl, bool>(nameof(IsEmpty));

    /// <summary>The language's own label for the "no typeface" choice.</summary>
    public const string AppDefaultLabel = "(App default)";

    public FontPickerControl()
    {
        // Rows must exist before InitializeComponent, because the XAML bindings read it while
        // loading.
        Rows = new ObservableCollection<FontPickerRow>();

        InitializeComponent();

        // The flyout's content is this control's own subtree: same DataContext, and
        // the control's own template names are resolvable from it. The popup's
        // re-parent of the content is what defeats the initial lookup, so it's retried
        // on open.
        if (PickerButton.Flyout is Flyout flyout &&
            flyout.Content is Control content)
        {
            // The flyout content binds SearchText, Rows and IsEmpty by reflection against this
            // control, so it becomes the DataContext rather than inheriting the host's.
            content.DataContext = this;
            ResolveFlyoutParts(content);

            flyout.Opened += (_, _) =>
            {
                _isFlyoutOpen = true;
                // The open class lets styles mark the trigger button while the dropdown is up;
                // Closed removes it.
                PickerButton.Classes.Add(OpenClass);

                ResolveFlyoutParts(content);
                // Each open starts with an empty filter. RebuildRows is still called explicitly
                // because setting an already-empty SearchText raises no change, and the recents
                // may have grown in place since the last open.
                SetCurrentValue(SearchTextProperty, string.Empty);
                RebuildRows();

                if (_searchBox is { } box)
                {
                    // Focus is posted at Input priority so it runs after the popup window is
                    // realised; focusing synchronously in Opened could target a box not yet
                    // attached.
                    Dispatcher.UIThread.Post(
                        () => box.Focus(NavigationMethod.Unspecified, KeyModifiers.None),
                        DispatcherPriority.Input);
                }
            };
            flyout.Closed += (_, _) =>
            {
                _isFlyoutOpen = false;
                PickerButton.Classes.Remove(OpenClass);
            };
        }

        // _resultsList may still be null here, in which case SetHighlightIndex skips the highlight
        // step. The rows and the empty state are built anyway.
        RebuildRows();
        UpdateLabel();
    }

    /// <summary>
    /// Two-way: the raw family name, the same string a document carries and everything
    /// outside the control compares against. Empty (not null) means <see
    /// cref="FontPickerRow.IsDefaultSentinel"/>, the "(App default)" choice.
    /// </summary>
    public string? SelectedFontFamily
    {
        get => GetValue(SelectedFontFamilyProperty);
        set => SetValue(SelectedFontFamilyProperty, value);
    }

    /// <summary>
    /// The host's recently used families, most recent first, rendered in their own
    /// section above the full list. An <see cref="IEnumerable"/>, not
    /// <see cref="IReadOnlyList{T}"/>, so a host's live <see
    /// cref="ObservableCollection{T}"/> flows through and grows in place
    /// (<see cref="FontPickerRecents"/>'s Push), which the rows pick up on the next
    /// rebuild: when the dropdown opens, or when the instance itself changes.
    /// </summary>
    public IEnumerable? RecentFontFamilies
    {
        get => GetValue(RecentFontFamiliesProperty);
        set => SetValue(RecentFontFamiliesProperty, value);
    }

    /// <summary>Case-insensitive substring filter over family names; see <see cref="FontPickerGrouping.Build"/>.</summary>
    public string? SearchText
    {
        get => GetValue(SearchTextProperty);
        set => SetValue(SearchTextProperty, value);
    }

    /// <summary>When true (default) the "(App default)" choice heads the full list.</summary>
    public bool ShowAppDefault
    {
        get => GetValue(ShowAppDefaultProperty);
        set => SetValue(ShowAppDefaultProperty, value);
    }

    /// <summary>True when the current filter/recents combination produces no rows (renders "No matches").</summary>
    public bool IsEmpty
    {
        get => GetValue(IsEmptyProperty);
        private set => SetValue(IsEmptyProperty, value);
    }

    /// <summary>The results list's items source, mirrored in `Rows` so a collection change rebinds nothing.</summary>
    public ObservableCollection<FontPickerRow> Rows { get; }

    /// <summary>True while the dropdown is open; host hide/show sweeps skip pickers whose flyout is still up.</summary>
    public bool IsFlyoutOpen => _isFlyoutOpen;

    /// <summary>Opens the dropdown anchored to the trigger button; search focuses once the popup window is realised.</summary>
    public void OpenFlyout() => PickerButton.Flyout?.ShowAt(PickerButton);

    /// <summary>
    /// Every family FontManager currently knows, deduplicated, in family-name order.
    /// Computed once per process and cached (<see cref="ComputeInstalledFontFamilyNames"/>).
    /// </summary>
    public static IReadOnlyList<string> GetInstalledFontFamilyNames() => InstalledFontFamilyNamesLazy.Value;

    /// <summary>
    /// Lazy computes the list on first use and then returns the same list for the rest of the
    /// process, so fonts installed afterwards do not appear.
    /// </summary>
    private static readonly System.Lazy<List<string>> InstalledFontFamilyNamesLazy =
        new(ComputeInstalledFontFamilyNames);

    private static List<string> ComputeInstalledFontFamilyNames() =>
        FontManager.Current.SystemFonts
            .Select(family => family.Name)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct()
            .OrderBy(name => name, System.StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// Returns null for a name FontFamily rejects, so the preview falls back to the default font
    /// instead of throwing during item materialisation.
    /// </summary>
    private static FontFamily? SafeFontFamily(string name)
    {
        try { return new FontFamily(name); }
        catch (System.ArgumentException) { return null; }
        catch (System.FormatException) { return null; }
    }

    private void ResolveFlyoutParts(Control content)
    {
        if (_searchBox is null)
        {
            _searchBox = content.FindNameScope()?.Find<TextBox>("SearchBox");
            // Tunnel routing lets this handler see Enter, Escape, Up and Down before the text
            // box's own key handling. The null check above keeps the handler from being attached
            // more than once across repeated opens.
            _searchBox?.AddHandler(
                KeyDownEvent,
                OnSearchKeyDown,
                global::Avalonia.Interactivity.RoutingStrategies.Tunnel);
        }

        // The results list is resolved and subscribed only once, so SelectionChanged is never
        // attached twice.
        if (_resultsList is not null)
        {
            return;
        }

        _resultsList = content.FindNameScope()?.Find<ListBox>("ResultsList");
        if (_resultsList is null)
        {
            return;
        }

        _resultsList.SelectionChanged += OnResultsSelectionChanged;
        // A click on the row that is already highlighted changes no selection, so taps commit too.
        _resultsList.AddHandler(TappedEvent, OnResultsTapped, handledEventsToo: true);
    }

    private void OnResultsTapped(object? sender, TappedEventArgs e)
    {
        if (!_isFlyoutOpen)
        {
            return;
        }

        if ((e.Source as Visual)?.FindAncestorOfType<ListBoxItem>(includeSelf: true)?.DataContext
            is FontPickerRow { IsHeader: false } row)
        {
            Commit(row.FamilyName ?? string.Empty);
        }
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == SearchTextProperty ||
            change.Property == RecentFontFamiliesProperty ||
            change.Property == ShowAppDefaultProperty)
        {
            RebuildRows();
            return;
        }

        if (change.Property == SelectedFontFamilyProperty)
        {
            UpdateLabel();
        }
    }

    private void RebuildRows()
    {
        // OfType<string> skips null and non-string entries, so a loosely typed host collection
        // can't break the build.
        var recents = RecentFontFamilies?.OfType<string>().ToList();
        var rows = FontPickerGrouping.Build(GetInstalledFontFamilyNames(), recents, SearchText, ShowAppDefault);
        CollectionSync.SyncInPlace(Rows, rows);
        // IsEmpty is read from Rows after the sync, so the "No matches" text always matches what
        // the list shows.
        IsEmpty = Rows.Count == 0;
        ResetHighlight();
    }

    private void ResetHighlight() => SetHighlightIndex(FirstSelectableIndex(0, 1));

    private void SetHighlightIndex(int index)
    {
        if (_resultsList is null)
        {
            return;
        }

        _isProgrammaticSelection = true;
        // The flag is reset in finally so a throwing selection change can't leave later user
        // clicks ignored.
        try
        {
            _resultsList.SelectedIndex = index;
        }
        finally
        {
            _isProgrammaticSelection = false;
        }

        // Index -1 clears the selection; there is nothing to scroll to.
        if (index >= 0)
        {
            _resultsList.ScrollIntoView(index);
        }
    }

    /// <summary>First non-header row at or after <paramref name="start"/>, stepping by <paramref name="step"/>; -1 if none.</summary>
    private int FirstSelectableIndex(int start, int step)
    {
        for (var i = start; i >= 0 && i < Rows.Count; i += step)
        {
            if (!Rows[i].IsHeader)
            {
                return i;
            }
        }

        return -1;
    }

    private void MoveHighlight(int direction)
    {
        if (_resultsList is null || Rows.Count == 0)
        {
            return;
        }

        var current = _resultsList.SelectedIndex;
        if (current < 0)
        {
            // With nothing highlighted, Down starts the scan at the top and Up starts at the
            // bottom, scanning in the direction of travel.
            SetHighlightIndex(FirstSelectableIndex(direction > 0 ? 0 : Rows.Count - 1, direction));
            return;
        }

        // Wraps: the search box keeps focus for the whole session, so there's no
        // obvious edge for the list to be "at".
        var next = current;
        // The loop is bounded by Rows.Count, so a list made only of headers stops after one full
        // lap without changing the highlight.
        for (var i = 0; i < Rows.Count; i++)
        {
            // Adding Rows.Count before the modulo keeps the index non-negative when moving up,
            // e.g. 5 rows, index 0, direction -1 gives (0 - 1 + 5) % 5 = 4.
            next = (next + direction + Rows.Count) % Rows.Count;
            if (!Rows[next].IsHeader)
            {
                SetHighlightIndex(next);
                return;
            }
        }
    }

    private FontPickerRow? HighlightedRow()
    {
        if (_resultsList is null)
        {
            return null;
        }

        var index = _resultsList.SelectedIndex;
        return index >= 0 && index < Rows.Count ? Rows[index] : null;
    }

    private void Commit(string familyName)
    {
        // SetCurrentValue keeps the host's two-way binding in place, where SetValue would replace
        // it with a local value.
        SetCurrentValue(SelectedFontFamilyProperty, familyName);
        PickerButton.Flyout?.Hide();
    }

    private void OnResultsSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_isProgrammaticSelection)
        {
            return;
        }

        if (HighlightedRow() is { IsHeader: false } row)
        {
            // A null FamilyName commits as the empty string, which the control treats as the app
            // default.
            Commit(row.FamilyName ?? string.Empty);
        }
    }

    private void OnSearchKeyDown(object? sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            // The first Enter case applies only when a non-header row is highlighted. Any other
            // Enter falls to the next case and just closes.
            case Key.Enter when HighlightedRow() is { IsHeader: false } row:
                Commit(row.FamilyName ?? string.Empty);
                e.Handled = true;
                break;
            case Key.Enter:
                PickerButton.Flyout?.Hide();
                e.Handled = true;
                break;
            case Key.Escape:
                // Clear-then-close: the first Escape clears any search text, a second
                // one closes the dropdown.
                if (!string.IsNullOrEmpty(SearchText))
                {
                    // Clearing the text triggers a rebuild through OnPropertyChanged, which also
                    // resets the highlight to the first selectable row.
                    SetCurrentValue(SearchTextProperty, string.Empty);
                }
                else
                {
                    PickerButton.Flyout?.Hide();
                }

                e.Handled = true;
                break;
            case Key.Down:
                MoveHighlight(1);
                e.Handled = true;
                break;
            case Key.Up:
                MoveHighlight(-1);
                e.Handled = true;
                break;
        }
    }

    private void UpdateLabel()
    {
        // Whitespace-only names show the app-default label as well, not only empty or null ones.
        LabelText.Text = string.IsNullOrWhiteSpace(SelectedFontFamily)
            ? AppDefaultLabel
            : SelectedFontFamily;
    }
}
