/*
 * Builds the draft pane's snapshots panel in code and handles the inline comment prompt.
 * CreateSnapshotsTemplate wraps CreateSnapshotsPanel, which binds to HasSnapshots and SnapshotRows
 * on its DataContext. Each row comes from CreateSnapshotRow, and its buttons come from
 * CreateRowButton, bound by command path. CommentPrompt carries a text box, its flyout, the owning
 * view and a start/length range until the comment is submitted.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Scene;
using Elvoro.AvaloniaUI.Library.ViewModels.Rows;
namespace Elvoro.AvaloniaUI.Library.Views.SceneEditor.Draft{public partial class SceneDraftView:Avalonia.Controls.UserControl{
sealed class CommentPrompt{public Avalonia.Controls.TextBox box;public Avalonia.Controls.Flyout flyout;public SceneDraftView view;public int start;public int length;
 /// <summary>
 /// A null box text becomes an empty string. The flyout is hidden first, and it may be null. The
 /// comment is then added for the stored range inside PartEditor.WithCommit, with
 /// RegisterDocumentCommentUndo passed as the undo callback.
 /// </summary>
 internal void Submit(){string body=box.Text??string.Empty;flyout?.Hide();view.PartEditor.WithCommit(()=>view._pane.AddComment(body,start,length,new System.Action<Elvoro.Core.CommandCore.Command>(view.RegisterDocumentCommentUndo)));}
 /// <summary>
 /// Enter and Escape are marked handled so the key goes no further; all other keys pass through
 /// untouched.
 /// </summary>
 internal void OnBoxKeyDown(object sender,Avalonia.Input.KeyEventArgs args){if(args.Key==Avalonia.Input.Key.Enter){args.Handled=true;Submit();return;}if(args.Key==Avalonia.Input.Key.Escape){args.Handled=true;flyout?.Hide();}}}

private IDataTemplate CreateSnapshotsTemplate()
{
// Both template parameters are ignored, so the panel gets its data only through the bindings on
// its DataContext.
return new FuncDataTemplate<DraftPaneViewModel>((_, _) => CreateSnapshotsPanel());
}

private Control CreateSnapshotsPanel()
{
var root = new StackPanel { MinWidth = 300, MaxWidth = 360, Spacing = 6, Margin = new Thickness(4, 4, 4, 4) };

var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
var title = new TextBlock { Text = "SNAPSHOTS", VerticalAlignment = VerticalAlignment.Center };
title.Classes.Add("subsection-title");
Grid.SetColumn(title, 0);
header.Children.Add(title);
var takeButton = new Button { Content = "+ Take snapshot" };
takeButton.Classes.Add("tool");
takeButton.Classes.Add("compact-control");
takeButton.Click += OnTakeSnapshotClick;
ToolTip.SetTip(takeButton, "Freeze the current draft as a new snapshot");
Grid.SetColumn(takeButton, 1);
header.Children.Add(takeButton);
root.Children.Add(header);

var intro = new TextBlock { TextWrapping = TextWrapping.Wrap, Text = "A snapshot freezes the draft's prose, formatting, marks and comments so you can revise fearlessly." };
intro.Classes.Add("meta");
root.Children.Add(intro);

var empty = new TextBlock { Text = "No snapshots yet." };
empty.Classes.Add("meta");
// The negated path makes this message and the scroller below mutually exclusive on HasSnapshots.
empty.Bind(Visual.IsVisibleProperty, new Binding("!HasSnapshots"));
root.Children.Add(empty);

var scroller = new ScrollViewer { MaxHeight = 320 };
scroller.Bind(Visual.IsVisibleProperty, new Binding("HasSnapshots"));
var list = new ItemsControl();
scroller.Content = list;
list.Bind(ItemsControl.ItemsSourceProperty, new Binding("SnapshotRows"));
list.ItemTemplate = new FuncDataTemplate<DraftSnapshotRowVm>((_, _) => CreateSnapshotRow());
root.Children.Add(scroller);

return root;
}

private Control CreateSnapshotRow()
{
var card = new Border { Padding = new Thickness(6, 6, 6, 6), Margin = new Thickness(0, 0, 0, 4) };
card.Classes.Add("tag-card");
// Binding to the resource observable lets the background follow theme or resource changes.
card.Bind(Border.BackgroundProperty, card.GetResourceObservable("LayerFillColorDefaultBrush"));

var content = new StackPanel { Spacing = 3 };
card.Child = content;

var label = new TextBox();
// With LostFocus, a renamed snapshot is written back only when the box loses focus, not on every
// keystroke.
label.Bind(TextBox.TextProperty, new Binding("Name") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.LostFocus });
// The resource must resolve to a double; otherwise the unboxing cast throws.
label.FontSize = (double)this.FindResource("BodyFontSize")!;
content.Children.Add(label);

var details = new TextBlock();
details.Classes.Add("meta");
details.Bind(TextBlock.TextProperty, new Binding("CreatedAtText"));
content.Children.Add(details);

var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
actions.Children.Add(CreateRowButton("View", "ViewCommand", "Compare the frozen copy with the current draft"));
actions.Children.Add(CreateRowButton("Restore", "RestoreCommand", "Replace the current draft with this snapshot (undoable)"));
actions.Children.Add(CreateRowButton("Delete", "DeleteCommand", "Delete this snapshot"));
content.Children.Add(actions);

return card;
}

/// <summary>
/// The command path is resolved against the row's DataContext, so the row view model must expose
/// it.
/// </summary>
private static Button CreateRowButton(string text, string commandPath, string tip)
{
var button = new Button { Content = text };
button.Classes.Add("tool");
button.Classes.Add("compact-control");
button.Bind(Button.CommandProperty, new Binding(commandPath));
ToolTip.SetTip(button, tip);
return button;
}
}}
