using System;

using Avalonia;
using Avalonia.Input;
using Avalonia.Interactivity;

using Elvoro.AvaloniaUI.Analytics.ViewModels.TagPeek;
using Elvoro.AvaloniaUI.Interactivity;
using Elvoro.Core.Ids;

namespace Elvoro.AvaloniaUI.Analytics.Views.TagPeek;

/// <summary>
/// Routes tag and background-note link clicks raised inside a peek panel through the
/// navigator that is current at click time.
/// </summary>
internal static class StoryLinkNavigationInterceptor
{
    /// <summary>
    /// Handles <see cref="EditorNavigation.NavigationRequestedEvent"/> on <paramref name="root"/>
    /// and routes it through the navigator the delegate resolves at click time.
    /// </summary>
    public static void Attach(Interactive root, Func<IStoryLinkNavigator?> navigator)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(navigator);

        root.AddHandler(EditorNavigation.NavigationRequestedEvent, (_, e) =>
        {
            // Resolve the navigator per click — the host re-points it.
            IStoryLinkNavigator? current = navigator();
            if (current is null)
            {
                return;
            }

            if (e.TagId is { } tagId)
            {
                // Tag links work with any navigator; the raw id is wrapped in a TagId before
                // navigating.
                current.GoToTag(new TagId(tagId));
                // A handled event stops bubbling, so outer handlers do not navigate the same link
                // a second time.
                e.Handled = true;
            }
            else if (e.NoteId is { } noteId && current is TagPeekSession session)
            {
                // 'Go to note…' is only available on a peek session.
                session.GoToNote(new BackgroundNoteId(noteId));
                e.Handled = true;
            }
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }
}
