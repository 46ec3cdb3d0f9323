using CommunityToolkit.Mvvm.ComponentModel;
using Elvoro.AvaloniaUI.Shared.Reordering;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

/// <summary>
/// The version branch intake describes: the version, restated as gathered in
/// <see cref="BetaVersionFacts"/>, above the packages that answered it.
/// <para>
/// The tree shows the packages of one version as one thing that can be moved
/// together, and its title is one rename for every package under it. Removal
/// stays per file — each package is acted on in its own right.
/// </para>
/// </summary>
public sealed partial class BetaFeedbackVersionNodeVm : ObservableObject, IReorderNode
{
    /// <summary>
    /// Setting the facts also raises a change for FactsText, so the tooltip and rename box follow a
    /// rebuild without a separate notification.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FactsText))]
    private BetaVersionFacts _facts;

    /// <summary>
    /// IsRenameable and the drag source both hang on the file count; an empty bundle can be neither
    /// renamed nor dragged.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsRenameable))]
    private IReadOnlyList<BetaFeedbackReceiptVm> _files;

    [ObservableProperty]
    private bool _isEditing;

    [ObservableProperty]
    private string _editingName = string.Empty;

    public BetaFeedbackVersionNodeVm(Guid versionId, BetaVersionFacts facts, IReadOnlyList<BetaFeedbackReceiptVm> files)
    {
        ArgumentNullException.ThrowIfNull(facts);
        ArgumentNullException.ThrowIfNull(files);

        VersionId = versionId;
        Facts = facts;
        Files = files;
        // The rename box starts from the same text FactsText shows, so an untouched rename keeps
        // the current identity.
        EditingName = facts.PackageName ?? BetaVersionIdentity.ShortFacts(facts);
    }

    public Guid VersionId { get; }
    /// <summary>
    /// The "version:" prefix keeps this key apart from other row kinds in the same tree, even where
    /// a Guid could repeat.
    /// </summary>
    public string RowKey => $"version:{VersionId:D}";

    /// <summary>
    /// What the tree shows: the short lead of the gathered facts, taken from
    /// <see cref="BetaVersionIdentity"/>, and never a file name: every package
    /// in the bundle shares the version.
    /// </summary>
    public string Label => BetaVersionIdentity.ShortLead(Facts);

    /// <summary>
    /// The full identity, for the tooltip and the rename box: the package name
    /// when there is one, otherwise the short facts.
    /// </summary>
    public string FactsText => Facts.PackageName ?? BetaVersionIdentity.ShortFacts(Facts);

    public bool IsRenameable => Files.Count > 0;

    public string Tooltip =>
        "The packages that answered one published version. Drag to move them together; each file is still removed on its own.";

    /// <summary>
    /// Replaces the gathered facts and the files, for the tree's rebuild. The
    /// name being edited is only refreshed when no edit is in progress.
    /// </summary>
    public void Apply(BetaVersionFacts facts, IReadOnlyList<BetaFeedbackReceiptVm> files)
    {
        ArgumentNullException.ThrowIfNull(facts);
        ArgumentNullException.ThrowIfNull(files);

        Facts = facts;
        Files = files;
        // Overwriting while editing would discard what the user is typing; a rebuild mid-edit
        // keeps their text.
        if (!IsEditing)
            EditingName = facts.PackageName ?? BetaVersionIdentity.ShortFacts(facts);
    }

    Guid IReorderNode.Id => VersionId;
    bool IReorderNode.IsContainer => true;
    /// <summary>
    /// A version is moved only with its packages; with no files there is nothing to carry.
    /// </summary>
    bool IReorderNode.IsDragSource => Files.Count > 0;
    /// <summary>
    /// Nothing can be dropped into a version row, so the setter ignores whatever the reorder code
    /// assigns.
    /// </summary>
    bool IReorderNode.IsDropInto { get => false; set { } }
}
