using Elvoro.Core.CommandCore;
using Elvoro.Core.Structures.Trees;

namespace Elvoro.Commands.AppDomain.Library.Folders;

/// <summary>
/// Clears a folder's entire stored icon choice back to the default folder
/// glyph. No-op when nothing is stored.
/// </summary>
/// <typeparam name="TItem">
/// Item contract of the container that owns the folder.
/// </typeparam>
public class ClearFolderIconCommand<TItem> : FolderIconCommandBase<TItem>
    where TItem : class, IExplore
{
    public ClearFolderIconCommand(
        Func<ExploreFolder<TItem>> resolveFolder)
        : base(resolveFolder)
    {
    }

    public ClearFolderIconCommand(ExploreFolder<TItem> folder)
        : this(() => folder)
    {
    }

    /// <inheritdoc/>
    protected override bool HasWork() => !OriginalQuad.Equals(FolderIconQuad.None);

    /// <inheritdoc/>
    protected override void DoExecute()
        => FolderIconQuad.None.ApplyTo(ResolveFolder());

    /// <inheritdoc/>
    protected override Command Rebuild(
        Func<ExploreFolder<TItem>> resolver)
        => new ClearFolderIconCommand<TItem>(resolver);
}
