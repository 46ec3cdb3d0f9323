/*
 * Renames one tag as an undoable command. Admission records the tag's current name, and execute
 * and undo both go through Apply, writing the new name or the recorded one. Each step looks the
 * tag up again by id through a delegate, so a tag that is gone makes that step fail with a
 * validation exception. A rename goes through the registry while the registry still lists the tag.
 * Otherwise the name is set on the tag object itself.
 */
using System;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.Commands.AppDomain.Shared;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Exceptions;
using Elvoro.Core.Support.Contracts.Commands.Attributes;

// The shadow clones both the registry and the target; it falls back to renaming
// the tag directly when the registry lookup does not find it.
namespace Elvoro.Commands.AppDomain.Library.Tags.Rename;

[HistoryUndoable(nameof(DescribeChanges))]
public sealed class RenameTagCommand : Command
{
    private readonly string _newName;
    private readonly Func<TagId, BaseTag?> _resolveTag;
    private readonly Func<TagRegistry> _resolveRegistry;
    private readonly TagId _tagId;
    /// <summary>
    /// Empty until ValidateAdmission records the tag's name. HasWork and DoUndo both read it, so
    /// they rely on admission having run first.
    /// </summary>
    private string _originalName = string.Empty;
    public RenameTagCommand(Func<TagRegistry> resolveRegistry, Func<TagId, BaseTag?> resolveTag, TagId tagId, string newName)
    {
        _resolveRegistry = resolveRegistry;
        _resolveTag = resolveTag;
        _tagId = tagId;
        _newName = newName;
    }

    /// <summary>
    /// The default lookup calls the registry delegate on every resolve, so each lookup sees
    /// whatever registry the delegate returns at that moment.
    /// </summary>
    public RenameTagCommand(Func<TagRegistry> resolveRegistry, TagId tagId, string newName)
        : this(resolveRegistry, id => resolveRegistry().FindTag(id), tagId, newName)
    {
    }

    /// <summary>
    /// Keeps only the tag's id. The tag object is found again by id through the registry on each
    /// use.
    /// </summary>
    public RenameTagCommand(TagRegistry registry, BaseTag tag, string newName)
        : this(() => registry, tag.Id, newName)
    {
    }

    public override string DisplayLabel => "Rename tag";

    public override ChangeSet DescribeChanges()
        => CommandChangeScope.Describe<BaseTag>(ChangeAspects.Metadata);

    protected override void ValidateResolution()
    {
        base.ValidateResolution();
        ResolveTag();
    }

    protected override void ValidateAdmission()
    {
        base.ValidateAdmission();
        _originalName = ResolveTag().Name;
    }

    /// <summary>
    /// The comparison ignores case, so renaming "Draft" to "DRAFT" counts as no work.
    /// </summary>
    protected override bool HasWork()
        => !string.Equals(_originalName, _newName, StringComparison.OrdinalIgnoreCase);

    protected override void PrepareUndo()
    {
        base.PrepareUndo();
        var registry = _resolveRegistry();
        // The name check runs only for a tag the registry still lists. It lets the registry refuse
        // restoring _originalName before any undo step changes state.
        if (registry.FindTag(_tagId) != null)
            registry.ThrowIfConflictingTagName(ResolveTag(), _originalName);
    }

    protected override Command? CreateShadowCommand()
    {
        var registryClone = _resolveRegistry().CloneDeep();
        // The target is cloned too, so the shadow's fallback lookup still has a copy of the tag
        // even when the cloned registry lacks it.
        var targetClone = ResolveTag().CloneShallow();
        return new RenameTagCommand(() => registryClone, id =>
        {
            var tag = registryClone.FindTag(id);
            if (tag != null)
                return tag;
            return id == _tagId ? targetClone : null;
        }, _tagId, _newName);
    }

    protected override void DoExecute() => Apply(_newName);
    protected override void DoUndo() => Apply(_originalName);

    private void Apply(string name)
    {
        var registry = _resolveRegistry();
        var tag = ResolveTag();
        if (registry.FindTag(_tagId) != null)
            registry.RenameTag(tag, name);
        else
            tag.Name = name;
    }

    /// <summary>
    /// Turns a null result from the lookup delegate into a HighLevelValidateException. Every step
    /// that needs the tag gets it through here.
    /// </summary>
    private BaseTag ResolveTag() => _resolveTag(_tagId) ?? throw new HighLevelValidateException("The tag no longer exists.");
}
