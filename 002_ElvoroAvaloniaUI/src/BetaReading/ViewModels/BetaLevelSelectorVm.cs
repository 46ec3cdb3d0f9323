/*
 * Offers a list of level choices and reports each new selection's key to the callback given at
 * construction. The initial pick is written to the backing field, so the generated Selected setter
 * and its OnSelectedChanged hook do not run, and the callback is not invoked during construction.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using Elvoro.AvaloniaUI.Shared.ViewModels;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

public sealed record BetaLevelChoice(
    string Key,
    string Label,
    string Description) : ILabeledChoice;

public sealed partial class BetaLevelSelectorVm : ObservableObject
{
    private readonly Action<string> _onChanged;

    [ObservableProperty]
    private BetaLevelChoice? _selected;

    public BetaLevelSelectorVm(
        IReadOnlyList<BetaLevelChoice> choices,
        string? selectedKey,
        Action<string> onChanged)
    {
        ArgumentNullException.ThrowIfNull(choices);
        ArgumentNullException.ThrowIfNull(onChanged);

        Choices = choices;
        _onChanged = onChanged;
        // Keys match ignoring case; a null or unmatched selectedKey falls back to the first
        // choice, and an empty list leaves the selection null.
        _selected = choices.FirstOrDefault(choice =>
                        string.Equals(choice.Key, selectedKey, StringComparison.OrdinalIgnoreCase)) ??
                    choices.FirstOrDefault();
    }

    public IReadOnlyList<BetaLevelChoice> Choices { get; }

    /// <summary>
    /// True only with two or more choices, since a single option leaves nothing to pick.
    /// </summary>
    public bool HasChoice =>
        Choices.Count > 1;

    /// <summary>
    /// A null selection is not reported, so the callback only ever receives a real key.
    /// </summary>
    partial void OnSelectedChanged(BetaLevelChoice? value)
    {
        if (value is not null)
        {
            _onChanged(value.Key);
        }
    }
}
