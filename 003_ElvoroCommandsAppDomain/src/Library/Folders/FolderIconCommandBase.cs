using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.Commands.AppDomain.Shared;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Structures.Trees;

namespace Elvoro.Commands.AppDomain.Library.Folders;

/// <summary>
/// Shared foundation for every folder-display-artwork command.
/// Derived commands set a complete <see cref="FolderIconQuad"/> and rebuild
/// themselves over shallow clones for shadow validation.
/// </summary>
/// <typeparam name="TItem">
/// Item contract of the folder; selects the library that owns the folder.
/// </typeparam>
public abstract class FolderIconCommandBase<TItem>
    : Command
    where TItem : class, IExplore
{
    /// <summary>
    /// The folder's icon choice captured before execute, for undo.
    /// </summary>
    private protected FolderIconQuad OriginalQuad;
    /// <summary>
    /// Recorded at admission and otherwise unread here.
    /// </summary>
    private Guid? _subjectId;

    /// <summary>
    /// Initializes the shared folder-icon foundation.
    /// </summary>
    /// <param name="resolveFolder">
    /// Resolver for the folder whose icon is set.
    /// </param>
    protected FolderIconCommandBase(
        Func<ExploreFolder<TItem>> resolveFolder)
    {
        ResolveFolder = resolveFolder;
    }

    /// <summary>
    /// Resolver for the folder whose icon is set.
    /// </summary>
    protected Func<ExploreFolder<TItem>> ResolveFolder { get; }

    /// <inheritdoc/>
    public override ChangeSet DescribeChanges()
        => CommandChangeScope.Describe<TItem>(
            ChangeAspects.Metadata);

    /// <inheritdoc/>
    protected override void ValidateResolution()
    {
        base.ValidateResolution();
        // Resolves early so that a missing folder fails during validation instead of partway
        // through execute.
        _ = ResolveFolder();
    }

    /// <inheritdoc/>
    protected override void ValidateAdmission()
    {
        base.ValidateAdmission();
        // Captured at admission, before execute, so the quad reflects the state that undo must
        // restore.
        var original = ResolveFolder();
        _subjectId = original.Id.Value;
        OriginalQuad = FolderIconQuad.From(original);
    }

    /// <inheritdoc/>
    protected override void DoUndo()
        => OriginalQuad.ApplyTo(ResolveFolder());

    /// <inheritdoc/>
    /// <remarks>
    /// Validation rides a shallow clone of the resolved folder.
    /// </remarks>
    protected override Command CreateShadowCommand()
    {
        // The shadow copy edits a clone of the folder, so validation leaves the live folder's icon
        // unchanged.
        var clone = ResolveFolder().CloneShallow();
        return Rebuild(() => clone);
    }

    /// <summary>
    /// Rebuilds this command around a new folder resolver (used for shadow
    /// validation over shallow clones).
    /// </summary>
    protected abstract Command Rebuild(
        Func<ExploreFolder<TItem>> resolver);
}
