/*
 * Code-behind for a user control that only loads its layout from markup.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
namespace Elvoro.AvaloniaUI.Library.Views.Editors.Tag;
public partial class TagImagesSection : UserControl
{
    public TagImagesSection() => InitializeComponent();
}
