/*
 * Wraps a timeline as a checkable picker entry. Each change to its checked state calls the
 * callback supplied at construction, and Update swaps the wrapped timeline while announcing the
 * title-based properties.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using Elvoro.AppDomain.Workspace.Timelines;
using Elvoro.AvaloniaUI.Shared.Picker;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels;

public sealed partial class ResultsTimelineChoice : ObservableObject, ICheckablePickerEntity
{
    readonly Action _selectionChanged;
    [ObservableProperty] bool _isChecked;

    public ResultsTimelineChoice(TimelineView timeline, Action selectionChanged)
    {
        Timeline = timeline ?? throw new ArgumentNullException(nameof(timeline));
        _selectionChanged = selectionChanged ?? throw new ArgumentNullException(nameof(selectionChanged));
    }

    public TimelineView Timeline { get; private set; }
    public string Name => Timeline.Title;
    public string TypeName => "Timelines";
    public string Display => Timeline.Title;

    /// <summary>
    /// Raises notices only for Name and Display, not for Timeline itself.
    /// </summary>
    internal void Update(TimelineView timeline)
    {
        Timeline = timeline;
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(Display));
    }

    /// <summary>
    /// Runs on every real change of IsChecked, whether set from the UI or from code.
    /// </summary>
    partial void OnIsCheckedChanged(bool value) => _selectionChanged();
}
