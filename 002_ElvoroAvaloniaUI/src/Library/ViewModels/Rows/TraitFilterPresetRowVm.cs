/*
 * A row for a saved trait-filter preset that exposes the preset and its name. Apply and Delete are
 * handed to callbacks from the owner, so the row has no logic of its own.
 */
using System;
using CommunityToolkit.Mvvm.Input;
using Elvoro.AppDomain.Library.Graph;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Rows
{
    public sealed partial class TraitFilterPresetRowVm
    {
        private readonly Action _onApply;
        private readonly Action _onDelete;

        public TraitFilterPresetRowVm(
            TraitFilterPreset preset, Action onApply, Action onDelete)
        {
            _onApply = onApply;
            _onDelete = onDelete;
            Preset = preset;
        }

        public TraitFilterPreset Preset { get; }
        public string Name => Preset.Name;

        /// <summary>
        /// The toolkit generates this as ApplyCommand.
        /// </summary>
        [RelayCommand]
        private void Apply() => _onApply();

        [RelayCommand]
        private void Delete() => _onDelete();
    }
}
