using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.Settings;
using Elvoro.AvaloniaUI.Effects;
using Elvoro.AvaloniaUI.Shared.Reordering;

namespace Elvoro.AvaloniaUI.Shell;

/// <summary>
/// The shell's section navigation: the sidebar list built from <see cref="ShellSectionCatalog"/>
/// in the writer's saved order, less the hidden sections, kept in step with the settings, and the
/// switching between sections it drives.
/// </summary>
public partial class MainWindowViewModel : ViewModelBase, IAmbientRendererSource
{
    /// <summary>
    /// Fills the navigation list and its reorder target; a drag-reorder saves the new order, hidden
    /// sections keeping their stored places after the visible ones.
    /// </summary>
    private void BuildSectionNavigation()
    {
        RebuildSectionNavigationItems(_settings.Current);
        SectionNavigationReorderTarget = new FlatNavigationReorderTarget<ReorderableNavigationItem>(
            SectionNavigationItems,
            order =>
            {
                var current = _settings.Current;
                var hidden = current.ShellNavigationOrder.Where(key => !order.Contains(key, StringComparer.Ordinal));
                current.ShellNavigationOrder = [.. order, .. hidden];
                _settings.Apply(current);
            });
        _settings.Changed += RefreshSectionNavigation;
    }

    /// <summary>Reconciles the list after a settings change (hidden sections or order).</summary>
    private void RefreshSectionNavigation(UserSettings settings)
    {
        var wanted = OrderedVisibleSectionKeys(settings);
        if (wanted.SequenceEqual(SectionNavigationItems.Select(item => item.Key), StringComparer.Ordinal))
            return;

        RebuildSectionNavigationItems(settings);
        // A hidden active section gives way to the first visible one.
        if (!wanted.Contains(ActiveSection, StringComparer.Ordinal) && wanted.Count > 0)
            ActiveSection = wanted[0];
    }

    private void RebuildSectionNavigationItems(UserSettings settings)
    {
        // The view is told first, so a list bound to the items ignores the selection changes the
        // rebuild causes.
        SectionNavigationReconciling?.Invoke();
        var byKey = ShellSectionCatalog.CreateItems().ToDictionary(item => item.Key, StringComparer.Ordinal);
        SectionNavigationItems.Clear();
        foreach (var key in OrderedVisibleSectionKeys(settings))
            SectionNavigationItems.Add(byKey[key]);
        _selectedSectionNavigationItem = GetActiveSectionItem();
        OnPropertyChanged(nameof(SelectedSectionNavigationItem));
    }

    private static List<string> OrderedVisibleSectionKeys(UserSettings settings)
    {
        var items = new System.Collections.ObjectModel.ObservableCollection<ReorderableNavigationItem>(ShellSectionCatalog.CreateItems());
        FlatNavigationReorderTarget<ReorderableNavigationItem>.ApplyStoredOrder(items, settings.ShellNavigationOrder);
        var hidden = ShellSectionCatalog.NormalizeHidden(settings.ShellHiddenSections);
        return items.Select(item => item.Key).Where(key => !hidden.Contains(key, StringComparer.Ordinal)).ToList();
    }

    private ReorderableNavigationItem? GetActiveSectionItem() =>
        SectionNavigationItems.FirstOrDefault(item => item.Key == ActiveSection);

    /// <summary>Shows the section with <paramref name="key"/>; an unknown key changes nothing.</summary>
    internal void NavigateToSection(string key) => TrySetActiveSection(key);

    private bool TrySetActiveSection(string key)
    {
        if (string.IsNullOrEmpty(key) || !ShellSectionCatalog.KnownKeys.Contains(key))
            return false;

        ActiveSection = key;
        return true;
    }

    /// <summary>A section asked to send the writer to another section.</summary>
    private void OnCrossNavigationRequested(string section) => NavigateToSection(section);

    /// <summary>
    /// An Analytics link to something on the workspace canvas: the Workspace section comes
    /// forward and the canvas reveals the target with its surroundings in view.
    /// </summary>
    private void OnWorkspaceRevealRequested(Elvoro.AvaloniaUI.Workspace.ViewModels.WorkspaceSearchTarget target)
    {
        NavigateToSection(SectionNames.Workspace);
        Canvas.RequestReveal(target, includeContext: true);
    }
}
