using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Elvoro.AvaloniaUI.Interactivity;

namespace Elvoro.AvaloniaUI.SceneReading
{
    // Display chunk — the subject chip shown for a consequence's subjects, built from the item it is
    // bound to and rendered through the ConsequenceSubjectChip template.
    public partial class SceneReadView : UserControl
    {
        /// <summary>
        /// The empty binding passes the whole bound item as content, so the chip template receives
        /// the subject itself; the tag id comes from that item's TagId.
        /// </summary>
        private Button BuildSubjectChip()
        {
            var chip = new Button();
            chip.Classes.Add("chip-button");
            chip.Classes.Add("color-chip");
            chip.Bind(ContentControl.ContentProperty, new Binding());
            chip.Bind(EditorNavigation.TagIdProperty, new Binding("TagId"));
            chip.ContentTemplate = this.FindResource("ConsequenceSubjectChip") as IDataTemplate;
            return chip;
        }
    }
}
