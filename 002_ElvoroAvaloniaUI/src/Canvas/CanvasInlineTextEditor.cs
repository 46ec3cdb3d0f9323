using Avalonia;
using Avalonia.Controls;

namespace Elvoro.AvaloniaUI.Canvas;

/// <summary>
/// A text box in a border laid over a canvas to edit an element's text where it is drawn. The
/// host places <see cref="Border"/> on its root canvas, moves it over the element's screen rect
/// with <see cref="Reposition"/>, and shows or hides it around an edit.
/// </summary>
public sealed class CanvasInlineTextEditor
{
    public CanvasInlineTextEditor(TextBox textBox)
    {
        TextBox = textBox ?? throw new ArgumentNullException(nameof(textBox));
        Border = new Border
        {
            Child = textBox,
            IsVisible = false,
            ClipToBounds = true,
        };
    }

    /// <summary>The editing text box.</summary>
    public TextBox TextBox { get; }

    /// <summary>The chrome around the text box; this is the control placed on the canvas.</summary>
    public Border Border { get; }

    /// <summary>Whether the editor is showing.</summary>
    public bool IsOpen => Border.IsVisible;

    /// <summary>Shows the editor holding <paramref name="text"/>.</summary>
    public void Show(string text)
    {
        TextBox.Text = text;
        Border.IsVisible = true;
    }

    /// <summary>Hides the editor; its text stays until the next <see cref="Show"/>.</summary>
    public void Hide() => Border.IsVisible = false;

    /// <summary>Places the editor over <paramref name="screenRect"/> (root canvas coordinates).</summary>
    public void Reposition(Rect screenRect)
    {
        Avalonia.Controls.Canvas.SetLeft(Border, screenRect.X);
        Avalonia.Controls.Canvas.SetTop(Border, screenRect.Y);
        Border.Width = Math.Max(0, screenRect.Width);
        Border.Height = Math.Max(0, screenRect.Height);
    }
}
