/*
 * Replaces an image asset's file data with a new file, and keeps enough of the old state to undo
 * the change. The constructor checks the replacement values and packs them. Admission then takes a
 * snapshot of every stored field of the current asset; that snapshot both shows there is work to
 * do and is what undo writes back. Execute and undo look the asset up again through the manager
 * delegate each time instead of holding a reference to it. A shadow command runs against a private
 * LibraryManager that holds only a clone of the asset.
 */
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;
using Elvoro.AppDomain.Library;

namespace Elvoro.Commands.AppDomain.Library.Assets;

public sealed class ReplaceImageAssetCommand : Command
{
    private readonly AssetId _assetId;
    private readonly ReplacementValues _replacement;
    /// <summary>
    /// Called on every use, so the command acts on whichever manager the delegate returns at that
    /// moment.
    /// </summary>
    private readonly Func<LibraryManager> _resolveManager;
    /// <summary>
    /// Stays null until ValidateAdmission runs, and DoUndo refuses to run without it.
    /// </summary>
    private AssetValues? _original;

    public ReplaceImageAssetCommand(
        Func<LibraryManager> resolveManager,
        AssetId assetId,
        string replacementPath,
        string replacementDisplayName,
        string replacementMimeType,
        int? replacementWidth,
        int? replacementHeight,
        bool replacementIsVector,
        AssetKind replacementKind)
    {
        // The display name is not checked here, because DoExecute uses it only when the asset's
        // own name is blank.
        ArgumentNullException.ThrowIfNull(resolveManager);
        ArgumentException.ThrowIfNullOrWhiteSpace(replacementPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(replacementMimeType);
        if (assetId == AssetId.None)
            throw new ArgumentException("Asset identity must not be empty.", nameof(assetId));

        _resolveManager = resolveManager;
        _assetId = assetId;
        _replacement = new(
            replacementPath,
            replacementDisplayName,
            replacementMimeType,
            replacementWidth,
            replacementHeight,
            replacementIsVector,
            replacementKind);
    }

    /// <summary>
    /// Wraps a fixed manager in a delegate, so all argument checks run in the primary constructor.
    /// </summary>
    public ReplaceImageAssetCommand(
        LibraryManager manager,
        AssetId assetId,
        string replacementPath,
        string replacementDisplayName,
        string replacementMimeType,
        int? replacementWidth,
        int? replacementHeight,
        bool replacementIsVector,
        AssetKind replacementKind)
        : this(
            () => manager,
            assetId,
            replacementPath,
            replacementDisplayName,
            replacementMimeType,
            replacementWidth,
            replacementHeight,
            replacementIsVector,
            replacementKind)
    {
    }

    /// <summary>
    /// Reports only asset content as changed, whichever fields the replacement actually writes.
    /// </summary>
    public override ChangeSet DescribeChanges()
        => ChangeSet.Create(
            EntityKinds.Asset,
            ChangeAspects.Content);

    protected override void ValidateResolution()
        => ResolveAsset();

    /// <summary>
    /// Copies all eleven fields before anything changes. For example, if a 640x480 PNG is replaced
    /// by an SVG, undo later restores the PNG's path, size and vector flag from this snapshot.
    /// </summary>
    protected override void ValidateAdmission()
        => _original = AssetValues.From(ResolveAsset());

    protected override bool HasWork()
        => _original is not null;

    protected override void DoExecute()
    {
        var asset = _resolveManager().ResolveAsset(_assetId);
        asset.LocalPath = _replacement.LocalPath;
        // Set to true regardless of its earlier value.
        asset.IsAvailable = true;
        asset.MimeType = _replacement.MimeType;
        asset.Width = _replacement.Width;
        asset.Height = _replacement.Height;
        asset.IsVector = _replacement.IsVector;
        // A non-blank display name is kept, and the replacement name only fills a blank one. For
        // example, a name of "   " counts as blank and is replaced.
        if (string.IsNullOrWhiteSpace(asset.DisplayName))
            asset.DisplayName = _replacement.DisplayName;
    }

    protected override void DoUndo()
    {
        if (_original is null)
            throw new InvalidOperationException("The replacement command was not admitted.");
        // Writes back the whole snapshot, including fields DoExecute never touches, so each field
        // returns to its admitted value.
        Apply(_resolveManager().ResolveAsset(_assetId), _original);
    }

    protected override Command CreateShadowCommand()
    {
        var manager = _resolveManager();
        var asset = CloneAsset(manager.ResolveAsset(_assetId));
        // The clone manager shares the real manager's MutationEvents but holds only the cloned
        // asset, so the shadow command's writes land on the copy.
        var managerClone = new LibraryManager(manager.MutationEvents, null);
        managerClone.Assets.Add(asset);
        return new ReplaceImageAssetCommand(
            () => managerClone,
            _assetId,
            _replacement.LocalPath,
            _replacement.DisplayName,
            _replacement.MimeType,
            _replacement.Width,
            _replacement.Height,
            _replacement.IsVector,
            _replacement.Kind);
    }

    private ImageAsset ResolveAsset()
        => _resolveManager().ResolveAsset(_assetId);

    /// <summary>
    /// Apply, CloneAsset and AssetValues list the same eleven fields. Any field copied in one of
    /// them needs copying in all three, or undo and shadow copies will disagree.
    /// </summary>
    private static void Apply(ImageAsset target, AssetValues values)
    {
        target.LocalPath = values.LocalPath;
        target.IsAvailable = values.IsAvailable;
        target.DisplayName = values.DisplayName;
        target.MimeType = values.MimeType;
        target.Width = values.Width;
        target.Height = values.Height;
        target.IsVector = values.IsVector;
        target.Kind = values.Kind;
        target.AltText = values.AltText;
        target.Version = values.Version;
        target.CreatedAt = values.CreatedAt;
    }

    /// <summary>
    /// Builds a separate object with the same Id, so writes to the copy do not reach the source
    /// asset.
    /// </summary>
    private static ImageAsset CloneAsset(ImageAsset source)
        => new(source.Id)
        {
            LocalPath = source.LocalPath,
            IsAvailable = source.IsAvailable,
            DisplayName = source.DisplayName,
            MimeType = source.MimeType,
            Width = source.Width,
            Height = source.Height,
            IsVector = source.IsVector,
            Kind = source.Kind,
            AltText = source.AltText,
            Version = source.Version,
            CreatedAt = source.CreatedAt
        };

    private sealed record AssetValues(
        string? LocalPath,
        bool IsAvailable,
        string? DisplayName,
        string MimeType,
        int? Width,
        int? Height,
        bool IsVector,
        AssetKind Kind,
        string? AltText,
        string? Version,
        DateTimeOffset CreatedAt)
    {
        public static AssetValues From(ImageAsset asset)
            => new(
                asset.LocalPath,
                asset.IsAvailable,
                asset.DisplayName,
                asset.MimeType,
                asset.Width,
                asset.Height,
                asset.IsVector,
                asset.Kind,
                asset.AltText,
                asset.Version,
                asset.CreatedAt);
    }

    /// <summary>
    /// Holds the constructor's inputs so they can be passed unchanged into a shadow command.
    /// </summary>
    private sealed record ReplacementValues(
        string LocalPath,
        string DisplayName,
        string MimeType,
        int? Width,
        int? Height,
        bool IsVector,
        AssetKind Kind);
}
