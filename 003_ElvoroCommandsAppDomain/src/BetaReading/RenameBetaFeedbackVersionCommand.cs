/*
 * Sets one package name on every receipt of a published package version, keeping each receipt's
 * previous name so undo can restore names that may have differed per receipt. ValidateAdmission
 * snapshots the version's receipt ids and names and normalizes the requested name. HasWork is true
 * when any receipt's name differs from that normalized name. PrepareUndo checks that each receipt
 * still has a group before DoUndo writes the old names back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.BetaReading;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.BetaReading;

public sealed class RenameBetaFeedbackVersionCommand : Command
{
    private readonly Guid _versionId;
    private readonly string _packageName;
    private readonly Func<BetaFeedbackManager> _resolveManager;
    /// <summary>
    /// Snapshot taken at admission; these ids also fix which receipts DoExecute and DoUndo touch,
    /// so receipts added to the version later are not renamed.
    /// </summary>
    private IReadOnlyList<(Guid ReceiptId, string PackageName)> _originalNames;
    /// <summary>
    /// May be null, because NormalizeName maps a blank name to null.
    /// </summary>
    private string _normalizedName;

    public RenameBetaFeedbackVersionCommand(
        Func<BetaFeedbackManager> resolveManager,
        Guid versionId,
        string packageName)
    {
        _resolveManager = resolveManager;
        _versionId = versionId;
        _packageName = packageName;
        _originalNames = Array.Empty<(Guid, string)>();
    }

    public override string DisplayLabel => "Rename package version";

    protected override void ValidateResolution()
    {
        if (_resolveManager().FindReceiptsForVersion(_versionId).Count == 0)
            throw new HighLevelValidateException("Published package version not found.");
    }

    protected override void ValidateAdmission()
    {
        var manager = _resolveManager();
        _originalNames = manager.FindReceiptsForVersion(_versionId)
                                .Select(receipt => (receipt.ReceiptId, receipt.PackageName))
                                .ToArray();
        if (_originalNames.Count == 0)
            throw new HighLevelValidateException("Published package version not found.");
        // Normalized after the snapshot, so a null package name throws only after the receipts
        // were collected.
        _normalizedName = NormalizeName(_packageName);
    }

    /// <summary>
    /// Plain string inequality: names ["Draft","Final"] against "Final" gives work, all "Final"
    /// gives none, and with a null normalized name any receipt that has a name counts.
    /// </summary>
    protected override bool HasWork() => _originalNames.Any(item => item.PackageName != _normalizedName);

    protected override void DoExecute()
    {
        var manager = _resolveManager();
        foreach ((Guid receiptId, _) in _originalNames)
            manager.SetReceiptPackageName(receiptId, _normalizedName);
    }

    protected override void PrepareUndo()
    {
        base.PrepareUndo();
        var manager = _resolveManager();
        foreach ((Guid receiptId, _) in _originalNames)
            if (manager.FindGroupForReceipt(receiptId) is null)
                throw new HighLevelValidateException("Imported feedback file not found.");
    }

    protected override void DoUndo()
    {
        var manager = _resolveManager();
        // Each receipt gets back its own earlier name, not one shared value.
        foreach ((Guid receiptId, var packageName) in _originalNames)
            manager.SetReceiptPackageName(receiptId, packageName);
    }

    protected override Command CreateShadowCommand()
    {
        var clone = _resolveManager().CloneShallow();
        // Passes the raw name; the shadow normalizes it again in its own admission.
        return new RenameBetaFeedbackVersionCommand(() => clone, _versionId, _packageName);
    }

    public override Elvoro.Core.CommandCore.Invalidation.ChangeSet DescribeChanges() =>
        Elvoro.Core.CommandCore.Invalidation.ChangeSet.Create(
            Elvoro.Core.CommandCore.Invalidation.EntityKinds.BetaFeedback,
            Elvoro.Core.CommandCore.Invalidation.ChangeAspects.Metadata);

    private static string NormalizeName(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Null throws ArgumentNullException, empty or whitespace becomes null, and anything else
        // is trimmed, e.g. "  Draft 2 " becomes "Draft 2".
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
