/*
 * Builds one note chip: a button whose text and tooltip show the note's Name and whose click opens
 * a flyout below it. The flyout holds a header, an Open note button and a Detach note button. Open
 * is handled by a method on the hosting panel, while Detach invokes a RemoveCommand found through
 * binding, so the two actions take separate paths.
 */
namespace Elvoro.AvaloniaUI.Library.Views.SceneEditor.Views {
    using System;
    using Avalonia;
    using Avalonia.Automation;
    using Avalonia.Controls;
    using Avalonia.Data;
    using Avalonia.Interactivity;
    using Avalonia.Layout;
    using Avalonia.Markup.Xaml;
    
    
    public partial class SceneMetadataPanel : Elvoro.AvaloniaUI.Mvvm.BoundViewControl<Elvoro.AvaloniaUI.Library.ViewModels.Editing.Scene.SceneEditorViewModel> {
        private partial class XamlClosure_51 {
            /// <summary>
            /// The returned chip is typed as object, so the caller decides where it is placed.
            /// </summary>
            public static object Build_3(SceneMetadataPanel panel) {
                // The panel is the one hosting this chip, so the open handler below runs on it.

                var chip = new Button();
                chip.Classes.Add("chip-button");
                chip.Classes.Add("note-chip");
                // Name feeds three places: this tooltip, the flyout header and the chip
                // text, so all three stay in step.
                chip.Bind(ToolTip.TipProperty, new Binding("Name"));

                var header = new TextBlock();
                header.Classes.Add("header-group");
                header.Bind(TextBlock.TextProperty, new Binding("Name"));

                var openButton = new Button();
                openButton.Classes.Add("tool");
                openButton.Content = "Open note";
                openButton.HorizontalAlignment = HorizontalAlignment.Stretch;
                // Direct plus Bubble covers a Click raised on the button itself or bubbling up to
                // it, and the final false skips clicks already marked handled.
                openButton.AddHandler(Button.ClickEvent, new EventHandler<RoutedEventArgs>(panel.OnOpenAttachedNote), RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
                AutomationProperties.SetName(openButton, "Open note");

                var detachButton = new Button();
                detachButton.Classes.Add("ghost-add");
                // Detach never passes through the panel: it binds to RemoveCommand by name, so
                // without that property the button has no command.
                detachButton.Bind(Button.CommandProperty, new Binding("RemoveCommand"));
                AutomationProperties.SetName(detachButton, "Detach note");
                var detachLabel = new TextBlock();
                detachButton.Content = detachLabel;
                detachLabel.Text = "Detach note";
                // The resource observable keeps following ButtonDangerBrush, so the label
                // recolours if the resource changes instead of keeping a one-time lookup.
                detachLabel.Bind(TextBlock.ForegroundProperty, detachLabel.GetResourceObservable("ButtonDangerBrush"));

                var flyoutContent = new StackPanel {
                    Spacing = 6D,
                    Margin = new Thickness(4D, 4D, 4D, 4D),
                    MinWidth = 150D
                };
                flyoutContent.Children.Add(header);
                flyoutContent.Children.Add(openButton);
                flyoutContent.Children.Add(detachButton);

                var flyout = new Flyout();
                flyout.Placement = PlacementMode.Bottom;
                flyout.Content = flyoutContent;
                // The flyout and its three children are built once for each chip and reused
                // whenever it opens.
                chip.Flyout = flyout;

                var chipLabel = new TextBlock();
                chip.Content = chipLabel;
                chipLabel.Bind(TextBlock.TextProperty, new Binding("Name"));
                chipLabel.Classes.Add("header-card");
                // This colour tracks TextFillColorPrimaryBrush in the same live way as the detach
                // label's colour.
                chipLabel.Bind(TextBlock.ForegroundProperty, chipLabel.GetResourceObservable("TextFillColorPrimaryBrush"));
                chipLabel.VerticalAlignment = VerticalAlignment.Center;

                return chip;
            }
        }
    }
}
