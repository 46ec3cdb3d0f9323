using System.Collections.Generic;
using System.Collections.ObjectModel;
using System;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Elvoro.AvaloniaUI.Mvvm;
using Elvoro.AppDomain.Analysis;
using Elvoro.AppDomain.Settings;
using Elvoro.AvaloniaUI.Shared.Picker;
using ElvoroLayerNameDisplay = Elvoro.VisualCore.Analytics.AxisLayerNameDisplay;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels.Choices;

public sealed partial class AxisLayerChoice : ObservableObject, Elvoro.AvaloniaUI.Shared.Picker.ICheckablePickerEntity
{
    /// <summary>
    /// Called on every check change so the caller can refilter; the chip holds no filter state
    /// itself.
    /// </summary>
    private readonly System.Action _onCheckedChanged;

    [ObservableProperty]
    private string _display;

    /// <summary>
    /// New chips start checked, so a layer that first appears is shown until the author hides it.
    /// </summary>
    [ObservableProperty]
    private bool _isChecked = true;

    public AxisLayerChoice(int depth, string display, System.Action onCheckedChanged)
    {
        Depth = depth;
        _display = display;
        _onCheckedChanged = onCheckedChanged;
    }

    public int Depth { get; }

    string Elvoro.AvaloniaUI.Shared.Picker.IPickerEntity.Name => Display;

    string Elvoro.AvaloniaUI.Shared.Picker.IPickerEntity.TypeName => "Layers";

    /// <summary>
    /// Raised after IsChecked has changed, so the callback reads the new value.
    /// </summary>
    partial void OnIsCheckedChanged(bool value) => _onCheckedChanged.Invoke();
}

/// <summary>
/// Rebuilds short, stable layer/timestamp choices from the current set of
/// visible stories. The check state is owned by the caller so
/// project-specific log layer names can be observed from settings.
/// </summary>
public static class AxisLayerChoiceFactory
{
    private const string TimestampLayerName = "Timestamps";

    /// <summary>
    /// Updates the existing layer chips in place when the visible stories'
    /// layer cap changes. This keeps the author's checked/hidden choices
    /// intact; only newly observable layer numbers need to appear.
    /// </summary>
    public static void Sync(
        ObservableCollection<AxisLayerChoice> choices,
        int observedMaxLayers,
        SceneAxis axis,
        IReadOnlyList<string> configuredLayerNames,
        Action onCheckedChanged)
    {
        // The chronology axis always has one Timestamps chip at depth 0. Other axes get one chip per
        // observed depth, at least one even when observedMaxLayers is zero or negative; e.g. 3
        // gives depths 0, 1, 2.
        var models = axis == SceneAxis.Chronology
            ? new[] { (Depth: 0, Display: TimestampLayerName) }
            : Enumerable.Range(0, Math.Max(1, observedMaxLayers))
                .Select(depth => (Depth: depth, Display: StoryAxisLayerSettings.DisplayName(depth, configuredLayerNames)))
                .ToArray();

        // Matching on Depth reuses existing chips, keeping their IsChecked; only the label is
        // refreshed, and new depths get fresh checked chips.
        choices.ReconcileById(
            models,
            model => model.Depth,
            choice => choice.Depth,
            model => new AxisLayerChoice(model.Depth, model.Display, onCheckedChanged),
            (model, choice) =>
            {
                choice.Display = model.Display;
                return choice;
            });
    }

    /// <summary>
    /// Human-facing label for a story log depth.
    /// </summary>
    public static string DisplayName(int depth, IReadOnlyList<string> configuredLayerNames) =>
        ElvoroLayerNameDisplay.Label(depth, configuredLayerNames);
}
