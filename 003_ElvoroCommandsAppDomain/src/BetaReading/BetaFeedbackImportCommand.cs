using Elvoro.AppDomain.BetaReading;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.BetaReading;

/// <summary>One import may include several Reader CSV files. Each file receives its
/// own receipt with a stable identity, even when its source path is later replaced by
/// another file with the same name.</summary>
public sealed class BetaFeedbackImportCommand(
    Func<BetaFeedbackManager> resolveManager,
    IReadOnlyList<BetaFeedbackImportBatch> batches,
    Guid feedbackGroupId = default)
        : Command
{
    private readonly Func<BetaFeedbackManager> _resolveManager = resolveManager;
    private readonly IReadOnlyList<BetaFeedbackImportBatch> _batches = batches;
    private readonly Guid _feedbackGroupId = feedbackGroupId;
    private IReadOnlyList<BetaFeedbackImportReceipt> _receiptsBeforeImport = [];
    private IReadOnlyList<PlannedReceipt> _plannedReceipts = [];

    /// <summary>
    /// Converts bare entry lists into named batches; the Nth list becomes "Imported sheet N.csv",
    /// so the first is "Imported sheet 1.csv".
    /// </summary>
    public BetaFeedbackImportCommand(
        Func<BetaFeedbackManager> resolveManager,
        IReadOnlyList<IReadOnlyList<BetaFeedbackEntry>> batches,
        Guid feedbackGroupId = default)
        : this(
            resolveManager,
            batches.Select(
                (entries, index) => new BetaFeedbackImportBatch($"Imported sheet {index + 1}.csv", entries))
                .ToArray(),
            feedbackGroupId)
    {
    }

    // Single-file form for callers that only ever import one file.
    public BetaFeedbackImportCommand(
        BetaFeedbackManager manager,
        IReadOnlyList<BetaFeedbackEntry> parsed,
        Guid feedbackGroupId = default)
        : this(
            () => manager,
            [new BetaFeedbackImportBatch("Imported sheet.csv", parsed)],
            feedbackGroupId)
    {
    }

    protected override Command CreateShadowCommand()
    {
        // The shadow works on a shallow clone of the manager, so its execute and undo never touch
        // the live manager.
        var clone = _resolveManager().CloneShallow();
        return new BetaFeedbackImportCommand(
            () => clone,
            _batches,
            _feedbackGroupId);
    }

    protected override void ValidateAdmission()
    {
        base.ValidateAdmission();
        // Snapshots receipts before any import; undo restores exactly this list rather than
        // removing only the new receipts.
        _receiptsBeforeImport = _resolveManager().Receipts.ToArray();
        // All files imported by one command share a single timestamp.
        var importedAtUtc = DateTimeOffset.UtcNow;
        // A new receipt id is one file's import. If an operation is replayed, it reuses
        // these ids, which prevents a redo from duplicating the stored receipt.
        _plannedReceipts = _batches.Select(_ => new PlannedReceipt(Guid.NewGuid(), importedAtUtc)).ToArray();
    }

    /// <summary>
    /// An import whose batches all have zero contributions counts as no work, even if it carries
    /// reports or annotations.
    /// </summary>
    protected override bool HasWork() => _batches.Any(batch => batch.Contributions.Count > 0);

    protected override void DoExecute()
    {
        var manager = _resolveManager();
        for (var index = 0; index < _batches.Count; index++)
        {
            var batch = _batches[index];
            // Planned receipts line up by index with batches, so both lists must keep the same
            // length and order.
            var planned = _plannedReceipts[index];
            manager.ImportReceipt(batch.DisplayFileName, batch.Contributions, _feedbackGroupId,
                planned.ImportedAtUtc, planned.ReceiptId, batch.Report,
                batch.Annotations, batch.QuestionAnswers);
        }
    }

    protected override void DoUndo()
    {
        var manager = _resolveManager();
        // Undo wipes the manager and then re-adds the admission snapshot, which also discards
        // anything added after admission.
        manager.Clear();
        foreach (var receipt in _receiptsBeforeImport)
            manager.AddReceipt(receipt);
    }

    public override ChangeSet DescribeChanges()
        => ChangeSet.Create(EntityKinds.BetaFeedback,
            ChangeAspects.Structure | ChangeAspects.Association);

    /// <summary>
    /// Fixed per batch at admission, so every execute reuses the same id and time.
    /// </summary>
    private readonly record struct PlannedReceipt(Guid ReceiptId, DateTimeOffset ImportedAtUtc);
}
