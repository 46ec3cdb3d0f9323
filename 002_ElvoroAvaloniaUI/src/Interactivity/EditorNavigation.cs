/*
 * Buttons that carry a tag, scene or note id in the attached properties here raise a bubbling
 * routed navigation event when clicked, and code can also raise that event directly through the
 * public Raise helpers. The static constructor routes changes to any of the three ids into one
 * class handler, which keeps the button's Click subscription matching whether any id is set. On
 * click, the inherited IsEnabled flag is checked first. Then the first id found in the order tag,
 * scene, note is raised as an event that carries only that id.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Elvoro.AvaloniaUI.Interactivity;

/// <summary>
/// Ids of one navigation request; the Raise helpers set exactly one of them and leave the others
/// null.
/// </summary>
public sealed class EditorNavigationRequestedEventArgs : RoutedEventArgs
{
    /// <summary>
    /// Internal, so outside this assembly only the Raise helpers create these args, always routed
    /// as NavigationRequestedEvent from the given source.
    /// </summary>
    internal EditorNavigationRequestedEventArgs(
        object? source,
        Guid? tagId,
        Guid? sceneId,
        Guid? noteId = null)
        : base(EditorNavigation.NavigationRequestedEvent, source)
    {
        TagId = tagId;
        SceneId = sceneId;
        NoteId = noteId;
    }

    public Guid? TagId { get; }

    public Guid? SceneId { get; }

    public Guid? NoteId { get; }
}

/// <summary>
/// Declarative bridge between buttons and the editor. Buttons carry a tag, scene or note id in these attached properties; setting one wires Click to this helper without putting presentation code in view models.
/// </summary>
public sealed partial class EditorNavigation : AvaloniaObject
{
    /// <summary>
    /// Bubble routing: raised on the button or other source, the event travels up through its
    /// ancestors until one of them handles it.
    /// </summary>
    public static readonly RoutedEvent<EditorNavigationRequestedEventArgs> NavigationRequestedEvent =
        RoutedEvent.Register<EditorNavigationRequestedEventArgs>(
            "EditorNavigationRequested",
            RoutingStrategies.Bubble,
            typeof(EditorNavigation));

    public static readonly AttachedProperty<Guid?> TagIdProperty =
        AvaloniaProperty.RegisterAttached<EditorNavigation, Button, Guid?>("TagId");

    public static readonly AttachedProperty<Guid?> SceneIdProperty =
        AvaloniaProperty.RegisterAttached<EditorNavigation, Button, Guid?>("SceneId");

    /// <summary>The note this navigation targets.</summary>
    public static readonly AttachedProperty<Guid?> NoteIdProperty =
        AvaloniaProperty.RegisterAttached<EditorNavigation, Button, Guid?>("NoteId");

    /// <summary>
    /// Defaults to true, so buttons navigate without setting it; because it inherits, setting false
    /// on a container turns off every button below it unless a descendant sets it back.
    /// </summary>
    public static readonly AttachedProperty<bool> IsEnabledProperty =
        AvaloniaProperty.RegisterAttached<EditorNavigation, Interactive, bool>("IsEnabled", defaultValue: true, inherits: true);

    private EditorNavigation()
    {
    }

    static EditorNavigation()
    {
        // All three ids share one handler, so changing any of them re-evaluates the same Click
        // subscription.
        TagIdProperty.Changed.AddClassHandler<Button>(OnTargetChanged);
        SceneIdProperty.Changed.AddClassHandler<Button>(OnTargetChanged);
        NoteIdProperty.Changed.AddClassHandler<Button>(OnTargetChanged);
    }

    public static Guid? GetTagId(Button button) => button.GetValue(TagIdProperty);

    public static void SetTagId(Button button, Guid? value) => button.SetValue(TagIdProperty, value);

    public static Guid? GetSceneId(Button button) => button.GetValue(SceneIdProperty);

    public static void SetSceneId(Button button, Guid? value) => button.SetValue(SceneIdProperty, value);

    public static Guid? GetNoteId(Button button) => button.GetValue(NoteIdProperty);

    public static void SetNoteId(Button button, Guid? value) => button.SetValue(NoteIdProperty, value);

    public static bool GetIsEnabled(Interactive element) => element.GetValue(IsEnabledProperty);

    public static void SetIsEnabled(Interactive element, bool value) => element.SetValue(IsEnabledProperty, value);

    private static void OnTargetChanged(Button button, AvaloniaPropertyChangedEventArgs _)
    {
        // Removing first keeps at most one subscription however often ids change; clearing all
        // three ids leaves the button unsubscribed.
        button.Click -= OnNavigationButtonClick;
        if (GetTagId(button) is not null || GetSceneId(button) is not null || GetNoteId(button) is not null)
        {
            button.Click += OnNavigationButtonClick;
        }
    }

    /// <summary>
    /// Raises the navigation for the clicked button's id: the tag first, then the scene, then the
    /// note. A button under a container that switched <see cref="IsEnabledProperty"/> off raises nothing.
    /// </summary>
    private static void OnNavigationButtonClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button button || !GetIsEnabled(button))
        {
            return;
        }

        // Example: a button with both a tag id and a scene id raises only the tag navigation.
        if (GetTagId(button) is { } tagId)
        {
            RaiseTag(button, tagId);
        }
        else if (GetSceneId(button) is { } sceneId)
        {
            RaiseScene(button, sceneId);
        }
        else if (GetNoteId(button) is { } noteId)
        {
            RaiseNote(button, noteId);
        }
    }

    public static void RaiseTag(Interactive source, Guid tagId)
    {
        // A null source throws here instead of failing inside RaiseEvent.
        ArgumentNullException.ThrowIfNull(source);
        source.RaiseEvent(new EditorNavigationRequestedEventArgs(source, tagId, sceneId: null));
    }

    public static void RaiseScene(Interactive source, Guid sceneId)
    {
        ArgumentNullException.ThrowIfNull(source);
        source.RaiseEvent(new EditorNavigationRequestedEventArgs(source, tagId: null, sceneId));
    }

    public static void RaiseNote(Interactive source, Guid noteId)
    {
        ArgumentNullException.ThrowIfNull(source);
        source.RaiseEvent(new EditorNavigationRequestedEventArgs(source, tagId: null, sceneId: null, noteId));
    }
}
