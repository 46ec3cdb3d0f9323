using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Elvoro.AvaloniaUI.Library.ViewModels;
using Elvoro.AvaloniaUI.Library.Views.SceneEditor.Views;
using Elvoro.AvaloniaUI.Library.Views.Editors;
using Elvoro.AvaloniaUI.Mvvm;

namespace Elvoro.AvaloniaUI.Library.Views;

public sealed partial class LibraryControl : SectionRootControl<LibraryViewModel>
{
    /// <summary>
    /// Bindings have no explicit source, so they resolve against the DataContext this template's
    /// root inherits, which must expose IsOpenElsewhere and ActivateWindowCommand.
    /// </summary>
    private static Control BuildSceneEditorTemplate()
    {
        var root = new Panel();

        var sceneEditor = new SceneEditorView();
        // The editor and the notice share one Panel and bind to opposite values of
        // IsOpenElsewhere, so exactly one of them is visible at a time.
        sceneEditor.Bind(Visual.IsVisibleProperty, new Binding("!IsOpenElsewhere"));
        root.Children.Add(sceneEditor);

        var detachedNotice = new StackPanel
        {
            Spacing = 10d,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        detachedNotice.Bind(Visual.IsVisibleProperty, new Binding("IsOpenElsewhere"));

        detachedNotice.Children.Add(new TextBlock
        {
            Text = "This scene is open in its own window.",
            HorizontalAlignment = HorizontalAlignment.Center
        });

        var bringToFrontButton = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Content = "Bring window to front"
        };
        bringToFrontButton.Classes.Add("tool");
        bringToFrontButton.Classes.Add("compact-control");
        // When the command is null or cannot execute, Avalonia disables the button.
        bringToFrontButton.Bind(Button.CommandProperty, new Binding("ActivateWindowCommand"));
        detachedNotice.Children.Add(bringToFrontButton);

        root.Children.Add(detachedNotice);
        return root;
    }

    /// <summary>
    /// Returns a fresh view on every call, so no editor instance is shared between uses.
    /// </summary>
    private static Control BuildBackgroundNoteEditorTemplate()
    {
        return new BackgroundNoteEditorView();
    }
}
