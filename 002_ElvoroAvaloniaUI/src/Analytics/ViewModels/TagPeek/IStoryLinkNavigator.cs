using CommunityToolkit.Mvvm.Input;
using Elvoro.Core.Ids;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels.TagPeek;

/// <summary>
/// Where a tag link clicked inside a peek panel navigates: the inline peek session or a floating
/// peek window, whichever hosts the panel.
/// </summary>
public interface IStoryLinkNavigator
{
    /// <summary>Shows the linked tag in the navigator's peek.</summary>
    void GoToTag(TagId tagId);

    /// <summary>Steps back through the tags the navigator has shown.</summary>
    IRelayCommand GoBackCommand { get; }

    /// <summary>Steps forward again after stepping back.</summary>
    IRelayCommand GoForwardCommand { get; }
}
