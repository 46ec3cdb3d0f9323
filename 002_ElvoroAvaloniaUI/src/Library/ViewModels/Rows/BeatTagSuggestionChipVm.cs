using System;
using CommunityToolkit.Mvvm.Input;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.Core.Ids;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Rows;

/// <summary>
/// A "tag this beat with…" chip for an existing tag.
/// Tapping it attaches that existing tag to the beat; its × dismisses it.
/// </summary>
public sealed partial class BeatTagSuggestionChipVm
{
    /// <summary>
    /// None of this chip's state ever changes after construction, so it raises no change
    /// notifications.
    /// </summary>
    private readonly BaseTag _tag;
    private readonly Action<BaseTag> _attach;
    private readonly Action<TagId> _dismiss;

    public BeatTagSuggestionChipVm(BaseTag tag, Action<BaseTag> attach, Action<TagId> dismiss)
    {
        _tag = tag;
        _attach = attach;
        _dismiss = dismiss;
    }

    public TagId Id => _tag.Id;
    public string Name => _tag.Name;
    public string ColorHex => _tag.Color.BodyColor;

    [RelayCommand]
    private void Attach() => _attach(_tag);

    [RelayCommand]
    private void Dismiss() => _dismiss(Id);
}
