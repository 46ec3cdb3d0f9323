/*
 * Wraps one secondary Explore action as a label and a command that passes the action's target to
 * the apply delegate it shares with its card.
 */
using CommunityToolkit.Mvvm.Input;
using Elvoro.VisualCore.Analytics.Explore;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels.Coverage;

/// <summary>One secondary action in an <see cref="ExploreCardVm"/>.</summary>
public sealed class ExploreFollowUpVm
{
    public ExploreFollowUpVm(ExploreCardAction action, System.Action<ExploreCardTarget> apply)
    {
        System.ArgumentNullException.ThrowIfNull(action);
        System.ArgumentNullException.ThrowIfNull(apply);

        Label = action.Label;
        // The lambda keeps the action itself, so Target is read when the command runs.
        ApplyCommand = new RelayCommand(() => apply(action.Target));
    }

    public string Label { get; }
    public RelayCommand ApplyCommand { get; }
}
