/*
 * Shows a message dialog with a title, an optional body, a tone icon, up to three buttons and an
 * optional text prompt. The constructor looks up the named controls and wires each button to close
 * the window with its MessageResult. Initialize then fills text, tone styling and visibility from
 * MessageOptions. Callers can read PromptText for the trimmed prompt input.
 */
using System;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Interactivity;
using Avalonia.Collections;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Elvoro.AvaloniaUI.Shared.Media;

namespace Elvoro.AvaloniaUI.Dialogs;

public partial class MessageDialogWindow : Window
{
    private readonly Button? _cancelButton;
    private readonly SelectableTextBlock _bodyText;
    private readonly Border _iconHalo;
    private readonly Button _primaryButton;
    private readonly TextBox _promptBox;
    private readonly Button _secondaryButton;
    private readonly TextBlock _titleText;
    private readonly Elvoro.AvaloniaUI.Shared.Controls.PhosphorIcon _toneIcon;

    public MessageDialogWindow()
    {
        InitializeComponent();

        // Require throws when a named element is missing, so a renamed XAML element fails here
        // instead of as a later null dereference.
        _titleText = Require<TextBlock>("TitleText");
        _bodyText = Require<SelectableTextBlock>("BodyText");
        _toneIcon = Require<Elvoro.AvaloniaUI.Shared.Controls.PhosphorIcon>("ToneIcon");
        _iconHalo = Require<Border>("IconHalo");
        _promptBox = Require<TextBox>("PromptBox");
        _primaryButton = Require<Button>("PrimaryButton");
        _secondaryButton = Require<Button>("SecondaryButton");
        _cancelButton = Require<Button>("CancelButton");

        _primaryButton.Click += (_, _) => Close(MessageResult.Primary);
        _secondaryButton.Click += (_, _) => Close(MessageResult.Secondary);
        _cancelButton.Click += (_, _) => Close(MessageResult.Cancel);
    }

    /// <summary>
    /// Null text gives an empty string, and surrounding whitespace is dropped, so "  abc " yields
    /// "abc".
    /// </summary>
    public string PromptText => _promptBox.Text?.Trim() ?? string.Empty;

    public void Initialize(MessageOptions options)
    {
        Title = options.Title;
        _titleText.Text = options.Title;
        _bodyText.Text = options.Body;
        // The body is hidden when it is null, empty or only whitespace.
        _bodyText.IsVisible = !string.IsNullOrWhiteSpace(options.Body);
        _toneIcon.Icon = ToneGlyph(options.Tone);
        _toneIcon.Foreground = ToneBrush(options.Tone);
        _iconHalo.Background = ThemeBrush.Resolve("ControlFillColorDefaultBrush");
        _primaryButton.Content = options.PrimaryText;
        // Only the Danger tone gets the "danger" style class; every other tone gets "accent".
        _primaryButton.Classes.Add(options.Tone == MessageTone.Danger ? "danger" : "accent");
        _secondaryButton.Content = options.SecondaryText ?? string.Empty;
        // Visibility depends only on null, so an empty string still shows an empty button.
        _secondaryButton.IsVisible = options.SecondaryText is not null;
        _cancelButton.Content = options.CancelText;
        _cancelButton.IsVisible = options.ShowCancel;

        var prompt = options.Prompt;
        // Without a prompt, the prompt box keeps whatever visibility the markup gives it.
        if (prompt is null)
            return;

        _promptBox.IsVisible = true;
        _promptBox.PlaceholderText = prompt.Watermark;
        _promptBox.Text = prompt.InitialText;
        // Focus and selection wait until the window has opened, so the user can type straight over
        // the initial text.
        Opened += (_, _) =>
        {
            _promptBox.Focus();
            _promptBox.SelectAll();
        };
    }

    /// <summary>
    /// Any tone other than Warning or Danger falls back to the "info" glyph.
    /// </summary>
    private static string ToneGlyph(MessageTone tone) =>
        tone switch
        {
            MessageTone.Warning => "warning",
            MessageTone.Danger => "warning-octagon",
            _ => "info"
        };

    private static IBrush ToneBrush(MessageTone tone) =>
        tone switch
        {
            MessageTone.Warning => ThemeBrush.Resolve("AccentFillColorDefaultBrush"),
            MessageTone.Danger => ThemeBrush.Resolve("ButtonDangerBrush"),
            _ => ThemeBrush.Resolve("TextFillColorSecondaryBrush")
        };

    private T Require<T>(string name) where T : Control
    {
        return this.FindControl<T>(name) ?? throw new InvalidOperationException($"{name} was not found in MessageDialogWindow.");
    }

}
