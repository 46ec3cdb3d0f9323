using System;
using System.Collections.Generic;
using Elvoro.AvaloniaUI.Analytics.ViewModels.TagPeek;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elvoro.VisualCore.Library.Graph;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Rows
{
    /// <summary>
    /// One editable criterion row (no persistent id; regenerated each pass). Scope and
    /// target are both id-only picks; Target is nullable (pure scope criterion).
    /// </summary>
    public sealed partial class TraitFilterCriterionRowVm : ObservableObject
    {
        private readonly Action _onRemove;

        public TraitFilterCriterionRowVm(Action onRemove)
        {
            _onRemove = onRemove;
            // Empty lists rather than null, so bindings have something to enumerate before the
            // choices are filled.
            _scopeChoices = Array.Empty<TraitFilterScopeChoice>();
            _targetChoices = Array.Empty<TagPeekChoice>();
        }

        [ObservableProperty]
        private TraitFilterScopeChoice? _scope;

        /// <summary>The target tag itself only; null means a pure scope criterion.</summary>
        [ObservableProperty]
        private TagPeekChoice? _target;

        [ObservableProperty]
        private IReadOnlyList<TraitFilterScopeChoice> _scopeChoices;

        [ObservableProperty]
        private IReadOnlyList<TagPeekChoice> _targetChoices;

        /// <summary>Null while the Scope is unresolved; such rows are dropped from Apply.</summary>
        public TraitFilterCriterion? ToCriterion() => Scope is not { } s
            ? null
            : new TraitFilterCriterion(s.ScopeId, s.IsFolder, Target?.Id.Value);

        /// <summary>
        /// Clearing the target turns the row into a pure scope criterion rather than removing it.
        /// </summary>
        [RelayCommand]
        private void ClearTarget() => Target = null;

        /// <summary>
        /// The row cannot remove itself; the owner supplies the callback that drops it from its
        /// list.
        /// </summary>
        [RelayCommand]
        private void Remove() => _onRemove();
    }
}
