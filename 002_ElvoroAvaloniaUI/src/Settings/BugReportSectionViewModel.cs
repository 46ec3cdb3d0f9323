/*
 * Backs a bug report form in which three free-text fields feed SubmitAsync, which passes them to
 * BugReportService and turns the outcome into StatusText. The generated SubmitCommand is enabled
 * through CanSubmit. Every field that CanSubmit reads triggers a can-execute refresh when it
 * changes, so the button follows both typing and the busy flag.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elvoro.AvaloniaUI.Diagnostics;
using Elvoro.AvaloniaUI.Shell;

namespace Elvoro.AvaloniaUI.Settings;

/// <summary>
/// Lets users report bugs directly from inside the app. Sends recent
/// diagnostic traces from the local log folders; never includes
/// attachments, license keys, or any project file content.
/// </summary>
public sealed partial class BugReportSectionViewModel : ViewModelBase
{
    private readonly BugReportService _bugReportService;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SubmitCommand))]
    private bool _isBusy;

    /// <summary>
    /// True when no send is running and at least one field has non-whitespace text. For example,
    /// Summary "  " with empty Action and Section gives false.
    /// </summary>
    public bool CanSubmit =>
        !IsBusy &&
        (!string.IsNullOrWhiteSpace(Summary) ||
         !string.IsNullOrWhiteSpace(Action) ||
         !string.IsNullOrWhiteSpace(Section));

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SubmitCommand))]
    private string _summary = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SubmitCommand))]
    private string _action = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SubmitCommand))]
    private string _section = string.Empty;

    [ObservableProperty]
    private string _statusText =
        "Only text from Elvoro's diagnostic log and crash folders is sent. No license key, project file, or other attachment is included.";

    public BugReportSectionViewModel(BugReportService bugReportService)
    {
        _bugReportService = bugReportService ??
                            throw new ArgumentNullException(nameof(bugReportService));
    }

    [RelayCommand(CanExecute = nameof(CanSubmit))]
    private async Task SubmitAsync()
    {
        // Set before the await, so the command disables itself and a second click cannot start an
        // overlapping send.
        IsBusy = true;
        StatusText = "Collecting recent diagnostics and sending the report…";

        try
        {
            BugReportSubmitResult result = await _bugReportService.SubmitAsync(
                Summary,
                Action,
                Section,
                CancellationToken.None);

            if (result.Succeeded)
            {
                // Clearing all three fields also makes CanSubmit false until the user types again.
                // On an unsuccessful result the fields are kept so the user can retry.
                Summary = string.Empty;
                Action = string.Empty;
                Section = string.Empty;
                StatusText = "Report sent. Support reference: " + result.ReportId;
            }
            else
            {
                StatusText = "The report could not reach the license server. Check your connection and try again.";
            }
        }
        catch (Exception)
        {
            // Exceptions from the service become status text instead of propagating, and the
            // finally block still clears IsBusy.
            StatusText = "The report could not be sent. Check your connection and try again.";
        }
        finally
        {
            IsBusy = false;
        }
    }
}
