/*
 * Holds one immutable shell banner: its kind, message, a required primary action, an optional
 * secondary action, and whether it can be dismissed.
 */
namespace Elvoro.AvaloniaUI.Shell.Notifications;

public sealed class ShellBanner
{
    public ShellBanner(
        string kind,
        string message,
        string primaryActionLabel,
        Action primaryAction,
        string? secondaryActionLabel = null,
        Action? secondaryAction = null,
        bool isDismissible = true)
    {
        // Kind, message and primary label must be non-blank: null throws ArgumentNullException,
        // while empty or whitespace throws ArgumentException.
        ArgumentException.ThrowIfNullOrWhiteSpace(kind);
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        ArgumentException.ThrowIfNullOrWhiteSpace(primaryActionLabel);

        Kind = kind;
        Message = message;
        PrimaryActionLabel = primaryActionLabel;
        PrimaryAction = primaryAction ?? throw new ArgumentNullException(nameof(primaryAction));
        SecondaryActionLabel = secondaryActionLabel;
        SecondaryAction = secondaryAction;
        IsDismissible = isDismissible;
    }

    public string Kind { get; }

    public string Message { get; }

    public string PrimaryActionLabel { get; }

    public Action PrimaryAction { get; }

    public string? SecondaryActionLabel { get; }

    public Action? SecondaryAction { get; }

    /// <summary>
    /// True only when both the label and the action are given, so a label without an action, or an
    /// action without a label, counts as no secondary action.
    /// </summary>
    public bool HasSecondaryAction => SecondaryActionLabel is not null && SecondaryAction is not null;

    public bool IsDismissible { get; }
}
