/*
 * Drives the guided-tour card. A GuidedTourCursor over ProductGuideContent.Chapters holds the
 * current chapter and step, and the view model exposes that position as bindable properties. The
 * card has three modes: a tour walk-through, a topic browser, and a tracked-checks list. The
 * injected callback receives the current step each time the tour itself moves. Every cursor change
 * is followed by NotifyCursorChanged, because the cursor-backed properties are computed and raise
 * no events of their own. Search text recomputes the matches, and picking a match moves the
 * cursor.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Layout;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elvoro.VisualCore.Guidance;

namespace Elvoro.AvaloniaUI.Guidance;

/// <summary>State machine for the wrench instructor card (compact modal card + spotlight overlay).</summary>
public sealed partial class DesktopGuidedTourViewModel : ObservableObject
{
    /// <summary>
    /// Called from StartTour, ShowCurrentStep and the move/skip commands only; choosing a chapter,
    /// step or search result in the browser moves the cursor without invoking it.
    /// </summary>
    private readonly Action<GuidedTourStep> _activateStep;
    /// <summary>
    /// Single source of position state; every navigation path mutates this instance and then calls
    /// NotifyCursorChanged.
    /// </summary>
    private readonly GuidedTourCursor _cursor = new(ProductGuideContent.Chapters);
    /// <summary>
    /// Starts true, so the highlight can appear before the host has reported whether the target was
    /// found.
    /// </summary>
    private bool _isCurrentTargetAvailable = true;

    public DesktopGuidedTourViewModel(Action<GuidedTourStep> activateStep)
    {
        _activateStep = activateStep ?? throw new ArgumentNullException(nameof(activateStep));
    }

    /// <summary>
    /// True when the current step's target is actually rendered.
    /// </summary>
    public bool IsCurrentTargetAvailable
    {
        get => _isCurrentTargetAvailable;
        private set => SetProperty(ref _isCurrentTargetAvailable, value);
    }

    /// <summary>
    /// The early return avoids raising IsSectionHighlightVisible when nothing changed; it is raised
    /// by hand because this property carries no NotifyPropertyChangedFor attribute.
    /// </summary>
    internal void SetCurrentTargetAvailability(bool available)
    {
        if (IsCurrentTargetAvailable == available) return;
        IsCurrentTargetAvailable = available;
        OnPropertyChanged(nameof(IsSectionHighlightVisible));
    }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsSectionHighlightVisible))] private bool _isOpen;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsSectionHighlightVisible))] private bool _isBrowsingTopics;
    [ObservableProperty] private bool _isShowingTrackedChecks;

    public IReadOnlyList<GuidedTourChapter> Chapters => ProductGuideContent.Chapters;
    /// <summary>
    /// The spotlight shows only while the card is open in tour mode and the host has found the
    /// step's target; browsing topics or a missing target hides it.
    /// </summary>
    public bool IsSectionHighlightVisible => IsOpen && !IsBrowsingTopics && IsCurrentTargetAvailable;
    public bool IsTrackedChecksStep => CurrentStep.Id == TrackedChecksStepId;
    public IReadOnlyList<TrackedCheckFamilyVm> TrackedCheckFamilies { get; } = TrackedChecksCatalog.BuildFamilies();

    /// <summary>
    /// Compared with CurrentStep.Id using ordinal string equality, so the id must match exactly.
    /// </summary>
    private const string TrackedChecksStepId = "analytics-details";

    [RelayCommand]
    public void ShowTrackedChecks()
    {
        IsBrowsingTopics = true;
        IsShowingTrackedChecks = true;
        IsOpen = true;
    }

    [RelayCommand]
    public void BackToTopicBrowser() => IsShowingTrackedChecks = false;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CardAlignment)), NotifyPropertyChangedFor(nameof(MoveCardLabel))]
    private bool _isCardPinnedLeft;

    public HorizontalAlignment CardAlignment => IsCardPinnedLeft ? HorizontalAlignment.Left : HorizontalAlignment.Right;
    public string MoveCardLabel => IsCardPinnedLeft ? "Move right" : "Move left";

    public GuidedTourChapter CurrentChapter => _cursor.CurrentChapter;
    public GuidedTourStep CurrentStep => _cursor.CurrentStep;
    public int ProgressPosition => _cursor.ProgressPosition;
    public int ProgressTotal => _cursor.ProgressTotal;
    public bool CanMovePrevious => _cursor.CanMovePrevious;
    public bool CanMoveNext => _cursor.CanMoveNext;

    /// <summary>
    /// Two-way binding target for the chapter list. An unknown chapter or the current one is
    /// ignored, so re-selecting the same item triggers no cursor reset or notifications.
    /// </summary>
    public GuidedTourChapter SelectedChapter
    {
        get => CurrentChapter;
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            var index = Chapters.IndexOf(value);
            if (index < 0 || index == _cursor.ChapterIndex) return;
            _cursor.SelectChapter(index);
            NotifyCursorChanged();
        }
    }

    public GuidedTourStep SelectedStep
    {
        get => CurrentStep;
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            // The search is within the current chapter only, so a step from another chapter yields
            // -1 and is ignored.
            var index = CurrentChapter.Steps.IndexOf(value);
            if (index < 0 || index == _cursor.StepIndex) return;
            _cursor.SelectStep(index);
            NotifyCursorChanged();
        }
    }

    /// <summary>
    /// The dependent notifications make bindings re-read results and flags; _searchResults itself
    /// is refreshed only in OnSearchTextChanged.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SearchResults)),
        NotifyPropertyChangedFor(nameof(IsSearching)), NotifyPropertyChangedFor(nameof(HasNoSearchResults))]
    private string _searchText = string.Empty;
    private IReadOnlyList<GuideSearchMatch> _searchResults = Array.Empty<GuideSearchMatch>();

    public IReadOnlyList<GuideSearchMatch> SearchResults => _searchResults;
    public bool IsSearching => !string.IsNullOrWhiteSpace(SearchText);
    /// <summary>
    /// Whitespace-only text counts as not searching, so "  " with zero results still reports false
    /// here.
    /// </summary>
    public bool HasNoSearchResults => IsSearching && _searchResults.Count == 0;

    /// <summary>
    /// The change event is raised on every set, even for the same value. Null only clears the
    /// selection. A match sets the chapter before the step, because the step index is relative to
    /// the selected chapter.
    /// </summary>
    public GuideSearchMatch? SelectedSearchResult
    {
        get => _selectedSearchResult;
        set
        {
            _selectedSearchResult = value;
            OnPropertyChanged();
            if (value is null) return;
            _cursor.SelectChapter(value.ChapterIndex);
            _cursor.SelectStep(value.StepIndex);
            NotifyCursorChanged();
        }
    }
    private GuideSearchMatch? _selectedSearchResult;

    [RelayCommand]
    public void ClearSearch() => SearchText = string.Empty;

    /// <summary>
    /// The old selection may not exist in the new results, so it is cleared; clearing to null
    /// leaves the cursor where it is.
    /// </summary>
    partial void OnSearchTextChanged(string value)
    {
        _searchResults = GuideSearch.Find(Chapters, value);
        SelectedSearchResult = null;
    }

    [RelayCommand]
    public void OpenTopics()
    {
        IsBrowsingTopics = true;
        IsShowingTrackedChecks = false;
        IsOpen = true;
    }

    /// <summary>
    /// An unknown id falls back to the plain topic browser with the cursor unchanged.
    /// </summary>
    internal void OpenTopicsAtStep(string stepId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(stepId);

        var location = ProductGuideContent.FindStep(stepId);
        if (location is null)
        {
            OpenTopics();
            return;
        }

        // Clearing the search first means its null-selection side effect happens before the cursor
        // moves, so the chosen step stands.
        SearchText = string.Empty;
        _cursor.SelectChapter(location.Value.Item1);
        _cursor.SelectStep(location.Value.Item2);
        NotifyCursorChanged();
        OpenTopics();
    }

    /// <summary>
    /// Returns a completed task so the generated command can be async like MoveNext and
    /// SkipChapter.
    /// </summary>
    [RelayCommand]
    public Task StartTour()
    {
        _cursor.Reset();
        IsBrowsingTopics = false;
        IsShowingTrackedChecks = false;
        IsOpen = true;
        NotifyCursorChanged();
        ActivateCurrentStep();
        return Task.CompletedTask;
    }

    [RelayCommand]
    public void ShowCurrentStep()
    {
        IsBrowsingTopics = false;
        IsShowingTrackedChecks = false;
        IsOpen = true;
        ActivateCurrentStep();
    }

    /// <summary>
    /// Enablement follows CanMovePrevious, which NotifyCursorChanged re-evaluates through
    /// NotifyCanExecuteChanged.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanMovePrevious))]
    public void MovePrevious()
    {
        if (!_cursor.MovePrevious()) return;
        NotifyCursorChanged();
        ActivateCurrentStep();
    }

    [RelayCommand]
    public async Task MoveNext()
    {
        // MoveNext has no CanExecute gate; when the cursor cannot advance, pressing it finishes
        // the tour by closing the card.
        if (!_cursor.MoveNext())
        {
            await Close();
            return;
        }
        NotifyCursorChanged();
        ActivateCurrentStep();
    }

    [RelayCommand]
    public async Task SkipChapter()
    {
        // For example, with 3 chapters at index 2, next is 3 >= 3, so the card closes instead of
        // moving.
        var nextChapterIndex = _cursor.ChapterIndex + 1;
        if (nextChapterIndex >= Chapters.Count)
        {
            await Close();
            return;
        }
        _cursor.SelectChapter(nextChapterIndex);
        NotifyCursorChanged();
        ActivateCurrentStep();
    }

    [RelayCommand]
    public void BrowseTopics() => IsBrowsingTopics = true;

    [RelayCommand]
    public void MoveCard() => IsCardPinnedLeft = !IsCardPinnedLeft;

    /// <summary>
    /// The cursor and IsShowingTrackedChecks are left as they are, so ShowCurrentStep later resumes
    /// at the same step.
    /// </summary>
    [RelayCommand]
    public Task Close()
    {
        IsOpen = false;
        IsBrowsingTopics = false;
        return Task.CompletedTask;
    }

    private void ActivateCurrentStep() => _activateStep(CurrentStep);

    private void NotifyCursorChanged()
    {
        OnPropertyChanged(nameof(CurrentChapter));
        OnPropertyChanged(nameof(CurrentStep));
        OnPropertyChanged(nameof(SelectedChapter));
        OnPropertyChanged(nameof(SelectedStep));
        OnPropertyChanged(nameof(ProgressPosition));
        OnPropertyChanged(nameof(CanMovePrevious));
        OnPropertyChanged(nameof(CanMoveNext));
        OnPropertyChanged(nameof(IsTrackedChecksStep));

        // MovePreviousCommand is the only command here with a CanExecute condition to refresh.
        MovePreviousCommand.NotifyCanExecuteChanged();
    }
}

/// <summary>
/// IReadOnlyList has no IndexOf, which the chapter and step selectors need.
/// </summary>
internal static class GuideListExtensions
{
    /// <summary>
    /// Linear scan using the default equality comparer; returns the first matching index, or -1
    /// when absent or the list is empty.
    /// </summary>
    public static int IndexOf<T>(this IReadOnlyList<T> items, T value)
    {
        for (var i = 0; i < items.Count; i++)
        {
            if (EqualityComparer<T>.Default.Equals(items[i], value))
                return i;
        }
        return -1;
    }
}
