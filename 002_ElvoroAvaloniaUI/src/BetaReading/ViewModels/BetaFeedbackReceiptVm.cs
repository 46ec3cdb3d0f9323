using System;
using System.Collections.Generic;
using Elvoro.AppDomain.BetaReading;
using Elvoro.AvaloniaUI.Shared.Reordering;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels
{
    /// <summary>
    /// One displayable receipt for a reader's feedback file.
    /// <see cref="RowKey"/> namespaces file receipts away from pack receipts;
    /// <see cref="EffectiveResponseCount"/> is how many of its responses are
    /// still in effect after later imports.
    /// </summary>
    /// <param name="Report">
    /// The re-import report stored for this file, or null when there is none.
    /// Null renders nothing.
    /// </param>
    /// <param name="ReaderCount">Distinct readers this file carries.</param>
    /// <param name="CommentCount">
    /// Typed comments plus the passages this file's readers marked in the
    /// manuscript.
    /// </param>
    /// <param name="MissingTargetCount">
    /// Responses whose work could not be placed in the step's revision.
    /// </param>
    public sealed record BetaFeedbackReceiptVm(
        Guid ReceiptId ,
        string FileName ,
        string ImportedText ,
        int ResponseCount ,
        int EffectiveResponseCount ,
        string ReaderText ,
        BetaFeedbackImportReport Report = null ,
        IReadOnlyList<BetaFileStructureNodeVm> Structure = null ,
        int ReaderCount = 0 ,
        int CommentCount = 0 ,
        int MissingTargetCount = 0 ,
        string PackageName = null ): IReorderNode
    {
        public bool HasSourceDraft { get; init; }

        Guid IReorderNode.Id => ReceiptId;

        bool IReorderNode.IsContainer => false;

        bool IReorderNode.IsDragSource => true;

        bool IReorderNode.IsDropInto
        {
            get => false;
            set { }
        }

        /// <summary>
        /// A count above ResponseCount never counts as superseded and falls through to the plain
        /// response wording.
        /// </summary>
        public bool IsSuperseded => EffectiveResponseCount < ResponseCount;

        /// <summary>
        /// For example, 0 of 5 reads "all 5 replaced by a later import", and 3 of 5 reads "3 of 5
        /// still in effect".
        /// </summary>
        public string ResponseText => IsSuperseded
            ? EffectiveResponseCount == 0
                ? $"all {ResponseCount:N0} replaced by a later import"
                : $"{EffectiveResponseCount:N0} of {ResponseCount:N0} still in effect"
            : ResponseCount == 1 ? "1 response" : $"{ResponseCount:N0} responses";

        /// <summary>
        /// Blank reader text is dropped along with its separator, so no empty " ·  · " segment
        /// appears.
        /// </summary>
        public string FactsText => string.IsNullOrWhiteSpace( ReaderText )
            ? ResponseText + " · imported " + ImportedText
            : ResponseText + " · " + ReaderText + " · imported " + ImportedText;

        /// <summary>
        /// This replaces the positional Structure property, so a null argument becomes an empty
        /// list and HasStructure never has to check for null.
        /// </summary>
        public IReadOnlyList<BetaFileStructureNodeVm> Structure { get; init; } = Structure ?? Array.Empty<BetaFileStructureNodeVm>();

        /// <summary>
        /// The pack revision whose readers this file carries. Empty unless set.
        /// </summary>
        public Guid VersionId { get; init; } = Guid.Empty;

        /// <summary>The coverage view's opaque row identity.</summary>
        public string RowKey => "file:" + ReceiptId.ToString( "D" );

        /// <summary>
        /// Both a missing report and a report without findings render nothing.
        /// </summary>
        public bool HasReport => Report?.HasFindings == true;

        /// <summary>
        /// The report's lines, precomputed so the receipt stays display-ready
        /// and testable without mounting a view.
        /// </summary>
        public IReadOnlyList<string> ReportLines => Report?.CategoryLines ?? Array.Empty<string>();

        /// <summary>Kept orphan work whose locations are worth one inspection.</summary>
        public IReadOnlyList<BetaFeedbackImportOrphan> ReportOrphanTargets =>
            Report?.OrphanTargets ?? Array.Empty<BetaFeedbackImportOrphan>();

        /// <summary>
        /// This is safe with a null Report, because ReportOrphanTargets falls back to an empty
        /// array.
        /// </summary>
        public bool HasReportOrphanTargets => ReportOrphanTargets.Count > 0;

        /// <summary>
        /// The one sentence preceding an orphan-target list: a kept response is
        /// still in Comments, where the location the reader's own file named
        /// remains visible.
        /// </summary>
        public string OrphanLocationHint =>
            "Kept responses stay in Comments, where the reader's own file said the place sat.";

        /// <summary>
        /// For example, 2 readers, 3 of 5 still in effect and 1 comment reads "2 readers · 3 of 5
        /// still in effect · 1 comment".
        /// </summary>
        public string CoverageFactsText =>
            $"{(ReaderCount == 1 ? "1 reader" : ReaderCount.ToString( "N0" ) + " readers")} · " +
            $"{ResponseText} · {(CommentCount == 1 ? "1 comment" : CommentCount.ToString( "N0" ) + " comments")}";

        /// <summary>
        /// Responses whose exact target is absent from the step's revision.
        /// </summary>
        public string MissingTargetText => MissingTargetCount == 1
            ? "1 place is not in this story any more"
            : $"{MissingTargetCount:N0} places are not in this story any more";

        /// <summary>
        /// MissingTargetText always makes a sentence, so the view should show it only when this is
        /// true.
        /// </summary>
        public bool HasMissingTargets => MissingTargetCount > 0;

        /// <summary>
        /// Whether this file contributed levels to its pack's structure.
        /// </summary>
        public bool HasStructure => Structure.Count > 0;

        /// <summary>
        /// Whether the file carried reader-written text beyond its structure.
        /// </summary>
        public bool HasReaderText => !string.IsNullOrWhiteSpace( ReaderText );

        /// <summary>
        /// Four fixed chips: readers, responses, comments, and when the file
        /// was imported, each with a line of detail.
        /// </summary>
        public IReadOnlyList<BetaReceiptFactVm> FactChips =>
        [
            new BetaReceiptFactVm( "READERS" , ReaderCount.ToString( "N0" ) ,
                "How many distinct readers this file carries." ),
            new BetaReceiptFactVm( "RESPONSES" , EffectiveResponseCount.ToString( "N0" ) ,
                IsSuperseded
                    ? ResponseText + ". A later import of the same file took the rest over."
                    : "Rows this file contributed." ),
            new BetaReceiptFactVm( "COMMENTS" , CommentCount.ToString( "N0" ) ,
                "Typed comments plus the passages its readers marked in the manuscript." ),
            new BetaReceiptFactVm( "IMPORTED" , ImportedText ,
                "When this file was read into the project." ),
        ];
    }

}
