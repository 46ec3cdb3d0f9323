/*
 * Holds one piece of a review message together with flags for how it renders. A piece counts as a
 * link when it names a tag or a scene.
 */
using CommunityToolkit.Mvvm.Input;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels.Coverage.Rows;

public sealed class ReviewMessagePartVm
{
    public ReviewMessagePartVm(
        string text,
        bool isDistinct,
        bool isTagName,
        bool isSceneTitle,
        RelayCommand? navigateCommand) {
        Text = text;
        IsDistinct = isDistinct;
        IsTagName = isTagName;
        IsSceneTitle = isSceneTitle;
        NavigateCommand = navigateCommand;
    }

    public string Text { get; }

    public bool IsDistinct { get; }

    public bool IsTagName { get; }

    public bool IsSceneTitle { get; }

    public bool IsLink => IsTagName || IsSceneTitle;

    public bool IsPlainText => !IsLink;

    /// <summary>
    /// If both flags are set, the scene wins, and the tooltip reads "Open scene".
    /// </summary>
    public string LinkTooltip => IsSceneTitle ? "Open scene" : "Open tag";

    public RelayCommand? NavigateCommand { get; }

    /// <summary>
    /// A link can still have a null command, so a view checks CanNavigate as well as IsLink.
    /// </summary>
    public bool CanNavigate => NavigateCommand is not null;
}
