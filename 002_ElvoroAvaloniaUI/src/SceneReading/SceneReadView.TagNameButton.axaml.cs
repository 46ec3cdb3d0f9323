using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Elvoro.AvaloniaUI.Interactivity;
using Elvoro.AvaloniaUI.Shared.Controls;

namespace Elvoro.AvaloniaUI.SceneReading;

public partial class SceneReadView : UserControl
{
    /// <summary>
    /// Builds one tag row for a data template; item is unused because every binding resolves
    /// against the row's inherited data context, which must expose TagId, Name, ColorHex,
    /// IconImage, IconGlyph and IconWeight.
    /// </summary>
    private static Control BuildTagNameButton(object? item, INameScope nameScope)
    {
        var button = new Button
        {
            Name = "TagNameButton"
        };
        // Registers in the template's name scope so the row's button can be found by name.
        nameScope.Register("TagNameButton", button);
        button.Classes.Add("nav-row");
        // Clicking navigates by this bound tag id.
        button.Bind(EditorNavigation.TagIdProperty, new Binding("TagId"));
        button.Margin = new Thickness(0.0, 0.0, 14.0, 4.0);
        button.HorizontalAlignment = HorizontalAlignment.Left;
        button.HorizontalContentAlignment = HorizontalAlignment.Left;

        var tagReference = new TagReference();
        button.Content = tagReference;
        tagReference.Bind(TagReference.TagNameProperty, new Binding("Name"));
        tagReference.Bind(TagReference.ColorHexProperty, new Binding("ColorHex"));
        tagReference.Bind(TagReference.IconImageProperty, new Binding("IconImage"));
        tagReference.Bind(TagReference.IconGlyphProperty, new Binding("IconGlyph"));
        tagReference.Bind(TagReference.IconWeightProperty, new Binding("IconWeight"));
        tagReference.VerticalAlignment = VerticalAlignment.Center;

        return button;
    }
}
