/*
 * Hosts a modal window where the user picks either one book or a whole-project option with no
 * BookId, and edits which sections to include. The constructor looks up the named XAML controls
 * and wires the buttons, and Initialize must then supply the options and the inclusion view model
 * before Publish is clicked. Publish closes with a ViewerPublishChoice built from the current
 * picker state, while Cancel closes with null.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Elvoro.AvaloniaUI.Export.ViewModels;
using Elvoro.AvaloniaUI.Shared.Picker;
using Elvoro.AvaloniaUI.Shell;

namespace Elvoro.AvaloniaUI.Dialogs;

/// <summary>Modal Viewer selection for one whole-project or one-book package.</summary>
public partial class ViewerPublishScopeWindow : Window
{
    private readonly Button _cancelButton;
    private readonly Button _publishButton;
    private readonly EntityPickerControl _bookPicker;
    private readonly Export.Views.ViewerInclusionPicker _inclusionPicker;
    /// <summary>
    /// This stays null until Initialize runs, and CommittedChoice throws if it is still null.
    /// </summary>
    private ViewerInclusionViewModel? _inclusion;

    /// <summary>Creates a resource-bound modal shell.</summary>
    public ViewerPublishScopeWindow()
    {
        InitializeComponent();
        _bookPicker = Require<EntityPickerControl>(nameof(BookPicker));
        _inclusionPicker = Require<Export.Views.ViewerInclusionPicker>(nameof(InclusionPicker));
        _publishButton = Require<Button>(nameof(PublishButton));
        _cancelButton = Require<Button>(nameof(CancelButton));
        // Closing with the built choice makes it the value returned by ShowDialog, and Cancel
        // returns null instead.
        _publishButton.Click += (_, _) => Close(CommittedChoice());
        _cancelButton.Click += (_, _) => Close(null);
    }

    /// <summary>Installs immutable choices and the exact in-memory inclusion state.</summary>
    public void Initialize(
        IReadOnlyList<ViewerPublishBookOption> bookOptions,
        ViewerInclusionViewModel inclusion)
    {
        ArgumentNullException.ThrowIfNull(bookOptions);
        ArgumentNullException.ThrowIfNull(inclusion);
        _bookPicker.ItemsSource = bookOptions;
        // The first option is preselected, so the list must hold at least one entry.
        _bookPicker.SelectedItem = bookOptions[0];
        _inclusion = inclusion;
        // The picker binds to this same instance, so its edits are what CommittedChoice later
        // reads from IncludedSections.
        _inclusionPicker.DataContext = inclusion;
    }

    private ViewerPublishChoice CommittedChoice()
    {
        if (_bookPicker.SelectedItem is not ViewerPublishBookOption selectedBook)
            throw new InvalidOperationException("A Viewer publish book selection is required.");
        var inclusion = _inclusion ?? throw new InvalidOperationException(
            "The Viewer publish dialog was shown uninitialized.");
        // A null BookId gives a null book list and any other id gives a one-element list, so an
        // option with id g yields [g].
        return new ViewerPublishChoice(
            inclusion.IncludedSections,
            selectedBook.BookId is { } bookId ? [bookId] : null);
    }

    /// <summary>
    /// Throws with the control name when the loaded XAML has no control of that name, instead of
    /// leaving a null field.
    /// </summary>
    private T Require<T>(string name) where T : Control =>
        this.FindControl<T>(name)
        ?? throw new InvalidOperationException($"{name} was not found in {nameof(ViewerPublishScopeWindow)}.");

    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);
}

/// <summary>Immutable presentation data for one selectable publish book.</summary>
public sealed record ViewerPublishBookOption(Guid? BookId, string Name, string Display) :
    IPickerEntity
{
    /// <inheritdoc/>
    public string TypeName => "Books";

    /// <inheritdoc/>
    public string IconGlyph => BookId is null ? "books" : "book-open-text";

    /// <inheritdoc/>
    public Rendering.Media.Phosphor.PhosphorWeight IconWeight =>
        Rendering.Media.Phosphor.PhosphorWeight.Duotone;
}
