/*
 * Reacts to changes of the view model's observable properties: CommunityToolkit calls each partial
 * hook after the generated setter stores a new value. The hooks copy selections into private
 * fields, raise change notifications for computed properties, refresh command availability, and
 * then rebuild summaries or persist preferences and review sessions. Rail, group and sheet
 * selections feed each other: setting the rail item routes to the group or sheet property, and
 * selecting a group writes it back to the rail unless a receipt is shown there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elvoro.AppDomain;
using Elvoro.AvaloniaUI.Shell;
using Elvoro.AvaloniaUI.Shell.Ribbon.Timeline;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

public partial class BetaReadingViewModel : NavigableSectionViewModel
{
    partial void OnSelectedTimelineFilterChanged(BetaFeedbackTimelineChoice value)
    {
        _selectedStoryRouteId = value?.StoryRouteId;
        RebuildSummary();
    }

    partial void OnSelectedFeedbackGroupSummaryChanged(BetaFeedbackGroupSummaryVm value)
    {
        NotifyScopeIdentityChanged();
        // A null selection leaves every group's IsSelected flag as it was; otherwise exactly the
        // selected instance is marked, compared by reference.
        if (value != null)
        {
            foreach (var group in FeedbackGroupSummaries)
            {
                group.IsSelected = ReferenceEquals(group, value);
            }
        }

        // When the rail selected this group, the write-back assigns the same value, so the
        // generated setter does not fire again and the two handlers cannot loop.
        if (value != null && SelectedRailItem is not BetaFeedbackReceiptVm)
        {
            SelectedRailItem = value;
        }

        // The scope notification above always runs, but commands and the summary are refreshed
        // only when the group id actually differs from the stored one.
        if (value == null || _selectedFeedbackGroupId == value.GroupId)
        {
            return;
        }

        _selectedFeedbackGroupId = value.GroupId;
        DeleteFeedbackGroupCommand.NotifyCanExecuteChanged();
        ClearImportedFeedbackCommand.NotifyCanExecuteChanged();
        RebuildSummary();
    }

    partial void OnIncludeCommentsChanged(bool value)
    {
        // Comments and reader favorites both change the question summary and recap text, but they
        // are saved through different persistence calls.
        OnPropertyChanged(nameof(ReaderSheetQuestionSummary));
        OnPropertyChanged(nameof(ReaderSheetRecapText));
        PersistGenerationPreferences();
    }

    partial void OnNudgeUnansweredScenesChanged(bool value)
    {
        PersistGenerationPreferences();
    }

    partial void OnCollectReaderFavoritesChanged(bool value)
    {
        OnPropertyChanged(nameof(ReaderSheetQuestionSummary));
        OnPropertyChanged(nameof(ReaderSheetRecapText));
        PersistReaderSheetSelections();
    }

    partial void OnSelectedSheetUnitChanged(BetaFeedbackSheetUnitChoice value)
    {
        OnPropertyChanged(nameof(ReaderSheetUnitSummary));
        PersistGenerationPreferences();
    }

    partial void OnActiveGroupsPageTabChanged(BetaGroupsPageTab value)
    {
        OnPropertyChanged(nameof(IsComparingGroups));
        OnPropertyChanged(nameof(IsShowingRailDetail));
        NotifyDetailShapeChanged();
    }

    partial void OnSelectedImportedSheetChanged(BetaFeedbackReceiptVm value)
    {
        // Clearing the sheet stores Guid.Empty rather than null.
        _selectedReceiptId = value?.ReceiptId ?? Guid.Empty;
        NotifyDetailShapeChanged();

        if (value != null)
        {
            // If no group is found for the receipt, the previously stored receipt group id is
            // kept.
            _selectedReceiptGroupId = _project.BetaFeedback.FindGroupForReceipt(value.ReceiptId) ?? _selectedReceiptGroupId;
        }
    }

    partial void OnSelectedRailItemChanged(object value)
    {
        switch (value)
        {
            case BetaFeedbackGroupSummaryVm group:
                // Clearing the sheet first runs its handler with null, which resets the receipt id
                // but not the receipt group id, so that id is nulled explicitly before the group
                // is selected.
                SelectedImportedSheet = null;
                _selectedReceiptGroupId = null;
                SelectedFeedbackGroupSummary = group;
                break;
            // Null and any other type match neither case and change nothing.
            case BetaFeedbackReceiptVm receipt:
                SelectedImportedSheet = receipt;
                break;
        }
    }

    partial void OnSelectedTabChanged(BetaReadingTab value)
    {
        // The sheet is prepared before the tab flags are raised, so bindings that react to
        // IsSheetsTab see the prepared sheet.
        if (value == BetaReadingTab.Sheets)
        {
            PrepareReaderSheet();
        }

        OnPropertyChanged(nameof(IsSheetsTab));
        OnPropertyChanged(nameof(IsGroupsTab));
        OnPropertyChanged(nameof(IsResultsTab));
        OnPropertyChanged(nameof(IsReviewTab));
    }

    partial void OnSelectedReviewUnitChanged(BetaReviewUnitVm oldValue, BetaReviewUnitVm newValue)
    {
        // The open interval is finished first, before the target, manuscript and annotations are
        // rebuilt for the new unit; the session is saved last.
        FinishReviewInterval();
        ResolveReviewTarget();
        RebuildReviewManuscript();
        RebuildSelectedUnitAnnotations();
        OnPropertyChanged(nameof(ReviewPositionText));
        NotifyReviewNavigationCanExecute();
        SaveReviewSession();
    }

    partial void OnSelectedReviewTimelineChanged(BetaReviewTimelineChoice value)
    {
        RebuildReviewRoute();
        SaveReviewSession();
    }

    partial void OnSelectedReviewLevelChanged(BetaReviewLevelChoice value)
    {
        RebuildReviewTargets();
        SaveReviewSession();
    }

    partial void OnSelectedReviewTargetChanged(BetaReviewTargetVm value)
    {
        // Entering a target stamps the current UTC time; a null target clears the stamp.
        _reviewTargetEnteredUtc = value == null ? null : DateTimeOffset.UtcNow;
    }

    partial void OnReviewerNameChanged(string value)
    {
        OnPropertyChanged(nameof(IsReaderNameBlank));
        ExportReviewResponsesCommand.NotifyCanExecuteChanged();
        // The scorecard is rebuilt for a name change only while the overall view is active.
        if (IsReviewOverall)
        {
            RebuildReviewScorecard();
        }
    }

    partial void OnIsReviewOverallChanged(bool value)
    {
        OnPropertyChanged(nameof(IsReviewReading));
        // Leaving the overall view only updates IsReviewReading.
        if (!value)
        {
            return;
        }

        FinishReviewInterval();
        SaveReviewSession();
        RebuildReviewScorecard();
        // The warning is raised after the scorecard rebuild, so the summary reflects the saved
        // session.
        if (HasRequiredReviewBlanks)
        {
            _statusNotifications?.Warn(ReviewValidationSummary);
        }
    }

    partial void OnSelectedViewerBookChanged(BetaViewerBookChoice value)
    {
        PersistViewerPackagePreferences();
    }

    partial void OnReaderPackageIncludeLibraryChanged(bool value)
    {
        OnPropertyChanged(nameof(ReaderPackageContentSummary));
        PersistViewerPackagePreferences();
    }

    partial void OnReaderPackageIncludeWorkspaceChanged(bool value)
    {
        OnPropertyChanged(nameof(ReaderPackageContentSummary));
        PersistViewerPackagePreferences();
    }

    partial void OnSelectedCompareTimelineSliceChanged(BetaCompareTimelineSliceChoice value)
    {
        // Changes made while the choices are being reconciled are ignored, so they neither move
        // the route id nor count as a user choice.
        if (_isReconcilingCompareChoices)
        {
            return;
        }

        _compareTimelineSliceRouteId = value?.StoryRouteId;
        _hasChosenCompareTimelineSlice = true;
        RebuildSummary();
    }

    partial void OnActivePageChanged(IBetaReadingPage value)
    {
        OnPropertyChanged(nameof(IsResultsLevelFilterEnabled));
    }

    partial void OnImportWarningsChanged(IReadOnlyList<string> value)
    {
        OnPropertyChanged(nameof(HasImportWarnings));
        // An empty list raises no notification; for example, ["a", "b"] is shown as "a b".
        if (value.Count > 0)
        {
            _statusNotifications?.Notify(string.Join(" ", value));
        }
    }
}
