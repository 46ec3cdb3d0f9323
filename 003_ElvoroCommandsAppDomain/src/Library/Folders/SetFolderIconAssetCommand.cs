using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Trees;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Library.Folders;

/// <summary>
/// Assigns, replaces, or clears a folder's imported display image.
/// </summary>
/// <typeparam name="TItem">
/// Item contract of the folder; selects the library that owns the folder.
/// </typeparam>
public class SetFolderIconAssetCommand<TItem>
    : FolderIconCommandBase<TItem>
    where TItem : class, IExplore
{
    private Guid? _newAssetId;
    private Func<AssetId, ImageAsset?> _resolveAsset;
    private readonly AssetId? _requestedAssetId;

    /// <summary>
    /// Assigns, replaces, or clears a folder's imported display image.
    /// </summary>
    /// <param name="newAssetId">Target library image, or none to clear.</param>
    /// <param name="resolveAsset">
    /// Resolver for target image validation.
    /// </param>
    public SetFolderIconAssetCommand(
        Func<ExploreFolder<TItem>> resolveFolder,
        Guid? newAssetId,
        Func<AssetId, ImageAsset?> resolveAsset)
        : base(resolveFolder)
    {
        // A null value means the stored image is cleared.
        _newAssetId = newAssetId;
        _resolveAsset = resolveAsset;
        _requestedAssetId = newAssetId is Guid id ? new AssetId(id) : null;
    }

    public SetFolderIconAssetCommand(
        ExploreFolder<TItem> folder,
        Guid? newAssetId,
        Func<AssetId, ImageAsset?> resolveAsset)
        : this(() => folder, newAssetId, resolveAsset)
    {
    }

    protected override void ValidateResolution()
    {
        base.ValidateResolution();
        // When the requested asset is set and the resolver returns null, the command is refused
        // before it runs.
        if (_requestedAssetId is AssetId assetId &&
            _resolveAsset(assetId) is null)
        {
            throw new HighLevelValidateException(
                "The icon asset no longer exists.");
        }
    }

    /// <inheritdoc/>
    protected override bool HasWork()
        => !OriginalQuad.Equals(FolderIconQuad.ForAsset(_newAssetId));

    /// <inheritdoc/>
    protected override void DoExecute()
        => ResolveFolder().SetIconAsset(_newAssetId);

    /// <inheritdoc/>
    protected override Command Rebuild(
        Func<ExploreFolder<TItem>> resolver)
        => new SetFolderIconAssetCommand<TItem>(
            resolver, _newAssetId, _resolveAsset);
}
