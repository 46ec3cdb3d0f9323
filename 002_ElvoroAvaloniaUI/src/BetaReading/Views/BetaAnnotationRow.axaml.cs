/*
 * Declares a user control whose layout is loaded from its markup and which exposes one styleable
 * boolean, ShowExcerpt, defaulting to true.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Templates;
using Elvoro.AvaloniaUI.Shared.Controls;

namespace Elvoro.AvaloniaUI.BetaReading.Views;

public partial class BetaAnnotationRow : UserControl
{
    /// <summary>
    /// As a styled property it can be set by styles and bindings, and an unset row reads true.
    /// </summary>
    public static readonly Avalonia.StyledProperty<bool> ShowExcerptProperty =
        Avalonia.AvaloniaProperty.Register<BetaAnnotationRow, bool>(nameof(ShowExcerpt), true);

    /// <summary>Whether the quoted excerpt above the note is shown.</summary>
    public bool ShowExcerpt
    {
        get => GetValue(ShowExcerptProperty);
        set => SetValue(ShowExcerptProperty, value);
    }

    public BetaAnnotationRow()
    {
        InitializeComponent();
    }
}
