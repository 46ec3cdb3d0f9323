/*
 * Code-behind for a tag editor view whose view model is an editor history view model. On binding
 * it attaches the view, and for tag editors it links the panel controls bar to the article view
 * flag and attaches the panel layout with a tag context. Unbinding undoes both. Double-tapping a
 * trait row starts an inline rename and focuses its box once layout has run, and the rename events
 * are routed back to the trait view model. Losing focus commits pending edits, and the window
 * button opens the tag in a fullscreen peek window owned by the main window.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Tag;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Trait;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing;
using Elvoro.AvaloniaUI.Library.Views.Editors;
using Elvoro.AvaloniaUI.Library.Views.Nav;
using Elvoro.AvaloniaUI.Mvvm;
using Elvoro.AvaloniaUI.Shell;
using Elvoro.AvaloniaUI.TagReading;
using Elvoro.AvaloniaUI.Writer.Panels;

namespace Elvoro.AvaloniaUI.Library.Views.Editors;

public partial class TagEditorView : BoundViewControl<EditorHistoryViewModelBase>
{
    internal EditorPanelBodyLayout Panels => PartPanels.Layout;

    /// <summary>
    /// Read only once, when a view model is bound, and copied into the panel controls bar's
    /// fullscreen flag.
    /// </summary>
    public static readonly StyledProperty<bool> ShowWindowButtonProperty =
        AvaloniaProperty.Register<TagEditorView, bool>(nameof(ShowWindowButton), true);

    public bool ShowWindowButton
    {
        get => GetValue(ShowWindowButtonProperty);
        set => SetValue(ShowWindowButtonProperty, value);
    }

    public static readonly StyledProperty<bool> ShowIdentityNameProperty =
        AvaloniaProperty.Register<TagEditorView, bool>(nameof(ShowIdentityName), true);

    public bool ShowIdentityName
    {
        get => GetValue(ShowIdentityNameProperty);
        set => SetValue(ShowIdentityNameProperty, value);
    }

    private void OnDoubleTapped(object? sender, TappedEventArgs e)
    {
        var source = e.Source as Visual;
        // Walks up from the tapped element to its tree item, so a double tap anywhere inside a
        // trait row counts; other taps are ignored.
        var item = source?.FindAncestorOfType<TreeViewItem>();
        if (item?.DataContext is not TraitEditorViewModel te)
        {
            return;
        }

        te.BeginRename();
        // Posted at Loaded priority so the rename box shown by BeginRename is in the visual tree
        // before FocusRenameBox searches for it.
        Dispatcher.UIThread.Post(() => FocusRenameBox(te), DispatcherPriority.Loaded);
        e.Handled = true;
    }

    private static void OnTraitKeyRenameCommitted(object? sender, InlineRenameEventArgs e)
    {
        if (e.Item is not TraitEditorViewModel te)
        {
            return;
        }

        te.CommitRename();
        e.Handled = true;
    }

    private static void OnTraitKeyRenameCanceled(object? sender, InlineRenameEventArgs e)
    {
        if (e.Item is not TraitEditorViewModel te)
        {
            return;
        }

        te.CancelRename();
        e.Handled = true;
    }

    private static void OnLostFocus(object? sender, RoutedEventArgs e)
    {
        // Commits only when the view holds a tag editor view model; other history view models are
        // left alone.
        if (sender is TagEditorView v && v.DataContext is TagEditorViewModel vm)
        {
            vm.CommitAllEdits();
        }
    }

    private void OnOpenWindowRequested(object? sender, EventArgs e)
    {
        // Needs a tag view model, a Window as the top level, and a shell view model on that
        // window; if any is missing, nothing opens.
        if (DataContext is not TagEditorViewModel vm
            || TopLevel.GetTopLevel(this) is not Avalonia.Controls.Window ownerWindow
            || ownerWindow.DataContext is not MainWindowViewModel shell)
        {
            return;
        }

        shell.Peek.WindowFactory.CreateTagPeekWindow(
                new Elvoro.Core.Ids.TagId(vm.Id),
                vm.Library,
                shell.Peek,
                ownerWindow)
            .EnterFullscreenPresentation();
    }

    protected override void OnViewModelBound(EditorHistoryViewModelBase vm)
    {
        // Runs for every view model type before the tag check, matching the unconditional
        // DetachView on unbind.
        vm.AttachView();
        if (vm is not TagEditorViewModel tag)
        {
            return;
        }

        PartPanelControls.ShowFullscreen = ShowWindowButton;
        // TwoWay, so toggling the bar updates ShowArticleView and changes from the view model show
        // in the bar.
        PartPanelControls.Bind(
            EditorPanelControlsBar.IsRenderedProperty,
            new Avalonia.Data.Binding(nameof(TagEditorViewModel.ShowArticleView))
            {
                Source = tag,
                Mode = Avalonia.Data.BindingMode.TwoWay,
            });

        PartPanels.Attach(new EditorPanelContext(tag.Panels, EditorSubjectKind.Tag)
        {
            References = tag.Library,
            Settings = tag.Library.Settings,
            SharesWriterArrangement = false,
        });
    }

    protected override void OnViewModelUnbound(EditorHistoryViewModelBase vm)
    {
        // Panels are detached before the view, the reverse of the bind order.
        PartPanels.Detach();
        vm.DetachView();
    }

    private void FocusRenameBox(TraitEditorViewModel node)
    {
        foreach (var item in this.GetVisualDescendants())
        {
        // Matches name, the exact node instance and visibility, so only the renamed node's box is
        // focused; the first match wins, and if none matches nothing gets focus.
        if (item is TextBox box && box.Name == "TraitKeyRenameBox" && ReferenceEquals(box.DataContext, node) && box.IsVisible)
        {
                box.Focus();
                box.SelectAll();
                return;
            }
        }
    }
}
