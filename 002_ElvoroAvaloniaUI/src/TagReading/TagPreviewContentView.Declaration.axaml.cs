namespace Elvoro.AvaloniaUI.TagReading;

public partial class TagPreviewContentView : Avalonia.Controls.UserControl
{
}
