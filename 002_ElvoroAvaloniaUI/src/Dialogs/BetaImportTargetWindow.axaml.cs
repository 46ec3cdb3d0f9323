/*
 * Runs a modal dialog that asks where reader packages should go and closes with a
 * BetaImportTargetChoice, or with null on cancel. The constructor looks up the named controls and
 * wires the buttons. Initialize then fills the text for import or move mode and picks one of two
 * modes: choosing an existing group, or naming a first one when no groups are offered.
 * ApplyCommitState enables Import only when a choice can be made, and CommittedChoice turns the
 * chosen mode into the result.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Elvoro.AvaloniaUI.BetaReading.ViewModels;

namespace Elvoro.AvaloniaUI.Dialogs;

/// <summary>
/// The modal for choosing where reader packages land — one choice per import batch, not per file.
/// Existing groups are listed; with none, the only honest choice is to name the first round.
/// Cancel closes the dialog without a choice.
/// </summary>
public partial class BetaImportTargetWindow : Window
{
    private readonly Button _cancelButton;
    private readonly Button _importButton;
    private readonly ComboBox _groupCombo;
    private readonly StackPanel _chooserPanel;
    private readonly StackPanel _createFirstPanel;
    private readonly TextBlock _headlineText;
    private readonly TextBlock _filesText;
    private readonly TextBlock _chooserCaption;
    private readonly TextBox _newGroupNameBox;

    /// <summary>
    /// Set only by Initialize; ApplyCommitState and CommittedChoice both branch on it.
    /// </summary>
    private bool _isCreateFirst;

    public BetaImportTargetWindow()
    {
        InitializeComponent();
        _headlineText = Require<TextBlock>(nameof(HeadlineText));
        _filesText = Require<TextBlock>(nameof(FilesText));
        _chooserCaption = Require<TextBlock>(nameof(ChooserCaption));
        _groupCombo = Require<ComboBox>(nameof(GroupCombo));
        _chooserPanel = Require<StackPanel>(nameof(ChooserPanel));
        _createFirstPanel = Require<StackPanel>(nameof(CreateFirstPanel));
        _newGroupNameBox = Require<TextBox>(nameof(NewGroupNameBox));
        _importButton = Require<Button>(nameof(ImportButton));
        _cancelButton = Require<Button>(nameof(CancelButton));
        _newGroupNameBox.TextChanged += (_, _) => ApplyCommitState();
        // CommittedChoice can still return null, and closing with null looks the same as Cancel to
        // the caller.
        _importButton.Click += (_, _) => Close(CommittedChoice());
        _cancelButton.Click += (_, _) => Close(null);
    }

    /// <summary>
    /// Must run before the dialog is used, since it sets the mode the other methods read.
    /// </summary>
    public void Initialize(BetaImportTargetRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        Title = request.IsMove ? "Move Reader Package" : "Import Reader Packages";
        // Move mode reads only the first file name; three imported files read as "Importing 3
        // files: a, b, c."
        _filesText.Text = request.IsMove
            ? $"Choose where {request.FileNames[0]} belongs."
            : request.FileNames.Count == 1
                ? $"Importing {request.FileNames[0]}."
                : $"Importing {request.FileNames.Count:N0} files: {string.Join(", ", request.FileNames)}.";
        // An empty option list switches to naming a new group.
        _isCreateFirst = request.Options.Count == 0;
        _headlineText.Text = _isCreateFirst
            ? request.IsMove ? "Name a round to move it to" : "Name this round of feedback"
            : request.IsMove ? "Move to round" : "Choose the group to import into";
        _importButton.Content = request.IsMove ? "Move" : "Import";
        _chooserCaption.Text = request.IsMove
            ? "The package and its responses move to this group. Its own round is not offered, because moving it there would change nothing."
            : "Responses land in this group, and its files stay removable one at a time. To start another round, use the + above the group list.";
        _chooserPanel.IsVisible = !_isCreateFirst;
        _createFirstPanel.IsVisible = _isCreateFirst;
        if (_isCreateFirst)
        {
            _groupCombo.ItemsSource = null;
            // Focus is posted at Loaded priority so it runs once the window has loaded, not during
            // Initialize.
            Dispatcher.UIThread.Post(
                () => _newGroupNameBox.Focus(),
                DispatcherPriority.Loaded);
        }
        else
        {
            _groupCombo.ItemsSource = request.Options;
            // If no option matches the preselected id, the first option is used; this branch only
            // runs when the list is non-empty.
            _groupCombo.SelectedItem = request.Options.FirstOrDefault(option =>
                option.GroupId == request.PreselectedGroupId)
                ?? request.Options[0];
        }

        ApplyCommitState();
    }

    private void ApplyCommitState()
    {
        // Trimming means a name such as "   " keeps Import disabled.
        _importButton.IsEnabled = _isCreateFirst
            ? (_newGroupNameBox.Text?.Trim().Length ?? 0) > 0
            : _groupCombo.SelectedItem is BetaImportTargetOption;
    }

    private BetaImportTargetChoice? CommittedChoice()
    {
        if (_isCreateFirst)
        {
            var name = _newGroupNameBox.Text?.Trim() ?? string.Empty;
            // A null group id with a name asks for a new group; an existing group returns its id
            // and an empty name.
            return name.Length == 0 ? null : new BetaImportTargetChoice(null, name);
        }

        return _groupCombo.SelectedItem is not BetaImportTargetOption option
            ? null
            : new BetaImportTargetChoice(option.GroupId, string.Empty);
    }

    /// <summary>
    /// Throws when markup and code disagree on a control name, so the mismatch shows up at
    /// construction.
    /// </summary>
    private T Require<T>(string name) where T : Control =>
        this.FindControl<T>(name) ?? throw new InvalidOperationException($"{name} was not found in BetaImportTargetWindow.");
}
