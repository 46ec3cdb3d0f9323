/*
 * Handles a receipt row's overflow click by opening only that row's menu and showing the action
 * popup at the clicked control.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using AppVm = Elvoro.AvaloniaUI.ViewModels;
using AppServices = Elvoro.AvaloniaUI.Services;
using Elvoro.AvaloniaUI.BetaReading.ViewModels;
using Elvoro.AvaloniaUI.Mvvm;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;


namespace Elvoro.AvaloniaUI.BetaReading.Views;

public partial class FeedbackGroupsView : BoundViewControl<BetaReadingViewModel>
{
    private void OnReceiptOverflowClick(object? sender, RoutedEventArgs e)
    {
        // Returns early unless the root view model, a control sender and a row Tag are all
        // present.
        if (DataContext is not AppVm.MainViewModel root ||
            sender is not Control source ||
            source.Tag is not BetaReceiptRowViewModel row)
        {
            return;
        }

        foreach (var receipt in ViewModel.FileList.ViewItems)
        {
            // Reference comparison marks the clicked row open and closes every other row's menu.
            receipt.IsMoreActionsOpen = ReferenceEquals(receipt, row);
        }

        root.ShowBetaFeedbackGroupActionPopup(source, row, ViewModel.FileList.ViewItems.Count, EnqueueFeedbackGroupPoll);
    }
}
