/*
 * Shows modal notice, confirmation and text-prompt dialogs over a window. Each helper packs its
 * arguments into MessageOptions, passes them to a new MessageDialogWindow through Initialize, then
 * awaits ShowDialog on the owner. A TopLevel that is not a Window gets no dialog, and its own
 * fallback is returned at once.
 */
using System.Threading.Tasks;
using Avalonia.Controls;

namespace Elvoro.AvaloniaUI.Dialogs;

public sealed record MessagePrompt(string Watermark, string InitialText = "");

public sealed record MessageOptions(
    string Title,
    string Body,
    string PrimaryText,
    string? SecondaryText = null,
    string CancelText = "Cancel",
    bool ShowCancel = true,
    MessageTone Tone = MessageTone.Info,
    MessagePrompt? Prompt = null);

public static class MessageDialog
{
    public static async Task NoticeAsync(TopLevel owner, string title, string body, MessageTone tone = MessageTone.Info, string closeText = "OK")
    {
        if (owner is not Window window)
            return;

        // ShowCancel is false and no secondary text is given; the awaited result is discarded.
        await ShowAsync(window, new MessageOptions(title, body, closeText, ShowCancel: false, Tone: tone));
    }

    public static async Task<MessageResult> ConfirmAsync(TopLevel owner, string title, string body, string primaryText, string? secondaryText = null, MessageTone tone = MessageTone.Warning, string cancelText = "Cancel")
    {
        // A non-Window owner answers as if the user cancelled.
        if (owner is not Window window)
            return MessageResult.Cancel;

        return await ShowAsync(window, new MessageOptions(title, body, primaryText, secondaryText, cancelText, Tone: tone));
    }

    public static async Task<string?> PromptAsync(TopLevel owner, string title, string body, string watermark, string initialText, string primaryText)
    {
        if (owner is not Window window)
            return null;

        // The window is built here rather than in ShowAsync, because PromptText is read from this
        // same instance after it closes.
        var dialog = new MessageDialogWindow();
        dialog.Initialize(new MessageOptions(title, body, primaryText, Prompt: new MessagePrompt(watermark, initialText)));
        var result = await dialog.ShowDialog<MessageResult>(window);
        // Blank input counts as no answer: Primary with "  " gives null, as does any other result.
        return result == MessageResult.Primary && !string.IsNullOrWhiteSpace(dialog.PromptText)
            ? dialog.PromptText
            : null;
    }

    private static async Task<MessageResult> ShowAsync(Window owner, MessageOptions options)
    {
        var dialog = new MessageDialogWindow();
        dialog.Initialize(options);
        return await dialog.ShowDialog<MessageResult>(owner);
    }
}
