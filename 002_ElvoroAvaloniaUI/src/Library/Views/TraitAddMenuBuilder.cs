using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing;
using Elvoro.AvaloniaUI.Shared.Picker;

namespace Elvoro.AvaloniaUI.Library.Views
{
    /// <summary>
    /// Builds the "Add trait…" entry inserted beneath an existing trait in a
    /// leaf's trait section context menu. The host plugs the produced item
    /// straight into an existing menu.
    ///
    /// Selecting a trait calls <see cref="ITraitTreeHost.AddTraitAfter"/> to
    /// insert it immediately beneath the anchor trait.
    /// </summary>
    internal static class TraitAddMenuBuilder
    {
        /// <param name="host">Owning editor's trait tree host.</param>
        /// <param name="anchorId">Trait the new one is inserted beneath.</param>
        /// <param name="pickerAnchor">Control whose flyout the picker opens over.</param>
        internal static MenuItem Build(
            ITraitTreeHost host,
            Guid anchorId,
            Control pickerAnchor)
        {
            ArgumentNullException.ThrowIfNull(host);
            ArgumentNullException.ThrowIfNull(pickerAnchor);

            // One picker is built per menu item and reused on every click, so its handler always
            // inserts beneath this anchor.
            var picker = new EntityPickerControl
            {
                Mode = EntityPickerMode.Single,
                ItemsSource = host.AvailableTraitEntries,
                PreserveOrder = true,          // never alpha-sorted
                HideSectionRail = true,        // single flat list
                Placeholder = "Add trait…",
                Header = "Traits",
                FlyoutMinWidth = 280,
            };

            // Every selection change re-enters this handler, including the reset to null below;
            // the type check lets that second pass fall through without inserting.
            picker.PropertyChanged += (_, change) =>
            {
                if (change.Property != EntityPickerControl.SelectedItemProperty) return;
                if (picker.SelectedItem is not TraitPickerEntry picked) return;

                // The picker is a one-shot here. Reset its selection and
                // insert straight after the anchor.
                picker.SelectedItem = null;
                // The selection is cleared before inserting, so the same trait can be picked again
                // from this menu item and still raise a change.
                host.AddTraitAfter(picked.Key, anchorId);
            };

            var item = new MenuItem { Header = "Add trait…" };
            // Opening is posted at input priority rather than done inline, so the click and menu
            // close finish first and the flyout is not dismissed as soon as it appears.
            item.Click += (_, _) =>
                Avalonia.Threading.Dispatcher.UIThread.Post(
                    () => picker.OpenFlyoutAt(pickerAnchor),
                    Avalonia.Threading.DispatcherPriority.Input);
            return item;
        }
    }
}
