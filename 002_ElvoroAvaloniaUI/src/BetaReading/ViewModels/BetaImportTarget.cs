namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

/// <summary>One selectable answer group in the import-target dialog.</summary>
public sealed record BetaImportTargetOption(Guid GroupId, string Label, string Detail);

/// <summary>What the target is being chosen for.</summary>
public enum BetaImportTargetPurpose
{
    Move,
    Import
}

/// <summary>What the import-target dialog needs in order to ask.</summary>
public sealed record BetaImportTargetRequest(
    IReadOnlyList<BetaImportTargetOption> Options,
    Guid PreselectedGroupId,
    IReadOnlyList<string> FileNames,
    BetaImportTargetPurpose Purpose = BetaImportTargetPurpose.Import)
{
    /// <summary>True when the request is for moving files.</summary>
    public bool IsMove => Purpose == BetaImportTargetPurpose.Move;
}
