/*
 * Builds the rows of a bar chart of frequencies from an AnalysisService each time a filter is
 * reconciled. Reconcile reads the injected resolver callbacks at that moment to pick note
 * references or tags. Note rows come straight from NoteFrequencies. Tag rows come from a
 * PresenceProjection ranking built with the current tag type and sort key. Rows and HasNoData are
 * observable, so the view redraws from them, and OpenTagPeek maps a clicked row index back to a
 * tag id for the injected callback.
 */
using System;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Elvoro.AppDomain.Analysis;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Choices;
using Elvoro.AvaloniaUI.Canvas;
using Elvoro.AvaloniaUI.Mvvm;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;
using Elvoro.VisualCore.Analytics.Frequency;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels.Presence
{
    /// <summary>
    /// The frequency-bars view of the presence row set: a flat bar chart sorted by the
    /// resolved sort key.
    /// </summary>
    public partial class FrequencyBarsPaneViewModel : ObservableObject, ICanvasPaneViewModel, IAnalyticsPane,
        IMutationReconciler<AnalysisFilter>
    {
        /// <summary>
        /// The delegates are called on every Reconcile rather than read once, so a changed setting
        /// takes effect at the next reconciliation.
        /// </summary>
        private readonly Action<TagId> _openTagPeek;
        private readonly Func<bool> _resolveNoteReferences;
        private readonly Func<FrequencySortKey> _resolveSortKey;
        private readonly Func<TagType> _resolveTagType;
        private readonly AnalysisService _service;

        /// <summary>
        /// Shares PresenceProjection's interest, so this pane reacts to the same mutations as the
        /// projection it draws from.
        /// </summary>
        public MutationInterest MutationInterest { get; } = PresenceProjection.MutationInterest;
        public Camera Camera { get; } = new Camera { PanMarginScreen = 150 };

        public FrequencyBarsPaneViewModel(
            AnalysisService service,
            Func<TagType> resolveTagType,
            Func<bool> resolveNoteReferences,
            Func<FrequencySortKey> resolveSortKey,
            Action<TagId> openTagPeek)
        {
            _service = service ?? throw new ArgumentNullException(nameof(service));
            _resolveTagType = resolveTagType ?? throw new ArgumentNullException(nameof(resolveTagType));
            _resolveNoteReferences = resolveNoteReferences
                ?? throw new ArgumentNullException(nameof(resolveNoteReferences));
            _resolveSortKey = resolveSortKey ?? throw new ArgumentNullException(nameof(resolveSortKey));
            _openTagPeek = openTagPeek ?? throw new ArgumentNullException(nameof(openTagPeek));
        }

        /// <summary>
        /// Starts as an empty array rather than null, so Rows.Length and indexing work before the
        /// first Reconcile.
        /// </summary>
        [ObservableProperty] private FrequencyBarRow[] _rows = Array.Empty<FrequencyBarRow>();
        [ObservableProperty] private bool _hasNoData;

        /// <summary>True when the tag rows are ranked by beat count.</summary>
        public bool UseBeatCount { get; private set; }

        public void Reconcile(AnalysisFilter context)
        {
            if (_resolveNoteReferences())
            {
                // Beat-count ranking applies only to tag rankings, so the flag is cleared for note
                // rows.
                UseBeatCount = false;
                Rows = _service.NoteFrequencies(context).Select(FrequencyBarRow.FromNote).ToArray();
            }
            else
            {
                var ranking = PresenceProjection.Build(
                    _service, context, _resolveTagType(), _resolveSortKey());
                // Follows the sort key that Build reports back on the ranking, not the raw value
                // from _resolveSortKey.
                UseBeatCount = ranking.SortKey == FrequencySortKey.BeatCount;
                Rows = ranking.Frequencies.Select(FrequencyBarRow.FromTag).ToArray();
            }
            // Set after either branch, so an empty result from notes or tags shows the empty
            // state.
            HasNoData = Rows.Length == 0;
        }

        /// <summary>Opens the tag peek for the row at the given index.</summary>
        internal void OpenTagPeek(int rowIndex)
        {
            // The unsigned cast rejects negative and too-large indexes in one test: -1 becomes
            // uint.MaxValue, which is never below Length.
            if ((uint)rowIndex >= (uint)Rows.Length)
                return;
            // Rows with a null TagId do nothing when clicked.
            if (Rows[rowIndex].TagId is { } tagId)
                _openTagPeek(new TagId(tagId));
        }
    }
}
