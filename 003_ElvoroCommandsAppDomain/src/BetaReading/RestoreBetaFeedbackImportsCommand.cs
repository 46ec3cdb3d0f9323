/*
 * Restores every visible recycled beta-feedback import in one command. Admission copies the
 * visible list into a snapshot with ToArray, so later changes to the manager do not change what
 * gets restored or re-recycled. Execute and undo both work only from that snapshot.
 */
namespace Elvoro.Commands.AppDomain.BetaReading;

using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.BetaReading;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;

public sealed class RestoreBetaFeedbackImportsCommand : Command
{
    private readonly Func<BetaFeedbackManager> _resolveManager;
    private IReadOnlyList<BetaFeedbackRecycledImport> _importsBeforeRestore;

    public RestoreBetaFeedbackImportsCommand(Func<BetaFeedbackManager> resolveManager)
    {
        _resolveManager = resolveManager;
        // Starts as an empty snapshot, so HasWork reports no work until admission has filled it.
        _importsBeforeRestore = Array.Empty<BetaFeedbackRecycledImport>();
    }

    public override string DisplayLabel => "Restore deleted beta feedback";

    protected override void ValidateAdmission()
    {
        base.ValidateAdmission();
        _importsBeforeRestore = _resolveManager().VisibleRecycledReceipts.ToArray();
    }

    protected override bool HasWork() => _importsBeforeRestore.Count > 0;

    protected override void DoExecute()
    {
        var manager = _resolveManager();
        // Restores in ascending original order index. For example, snapshot indices 2, 0, 1 are
        // restored as 0, 1, 2.
        foreach (var recycledImport in _importsBeforeRestore.OrderBy(item => item.OriginalReceiptOrderIndex))
        {
            manager.RestoreRecycledReceipt(recycledImport.ReceiptId);
        }
    }

    protected override void DoUndo()
    {
        var manager = _resolveManager();
        // Undo walks the snapshot backwards in its captured order, not in the sorted order, and
        // recycles each import again with its saved timestamp, index and content.
        for (var index = _importsBeforeRestore.Count - 1; index >= 0; index--)
        {
            var recycledImport = _importsBeforeRestore[index];
            manager.RecycleReceipt(
                recycledImport.ReceiptId,
                recycledImport.RecycledAtUtc,
                recycledImport.OriginalReceiptOrderIndex,
                recycledImport.Receipt);
        }
    }

    protected override Command CreateShadowCommand()
    {
        var clone = _resolveManager().CloneShallow();
        // The shadow starts with an empty snapshot on a shallow-cloned manager and fills its own
        // snapshot when its admission runs.
        return new RestoreBetaFeedbackImportsCommand(() => clone);
    }

    public override ChangeSet DescribeChanges() =>
        ChangeSet.Create(EntityKinds.BetaFeedback, ChangeAspects.Content | ChangeAspects.Lifecycle);
}
