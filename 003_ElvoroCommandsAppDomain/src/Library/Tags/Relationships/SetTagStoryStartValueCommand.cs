/*
 * Sets a tag's StoryStartValue and restores the previous value on undo. The tag is looked up by id
 * on each call, and a missing tag raises HighLevelValidateException.
 */
using System;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.Commands.AppDomain.Shared;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Exceptions;
using Elvoro.AppDomain.Library.Tags.TagManager;


namespace Elvoro.Commands.AppDomain.Library.Tags.Relationships;


public sealed class SetTagStoryStartValueCommand : Command
{
  private readonly int _newValue;
  private readonly Func<TagId, BaseTag?> _resolveTag;
  private readonly TagId _tagId;
  private int _oldValue;


  public SetTagStoryStartValueCommand(Func<TagId, BaseTag?> resolveTag, TagId tagId, int newValue)
  {
    _resolveTag = resolveTag;
    _tagId = tagId;
    _newValue = newValue;
  }


  public SetTagStoryStartValueCommand(Func<TagRegistry> resolveRegistry, TagId tagId, int newValue)
    : this(id => resolveRegistry().FindTag(id), tagId, newValue) { }


  public override ChangeSet DescribeChanges()
    => ChangeSet.Create(CommandChangeScope.ForEntity<BaseTag>(), ChangeAspects.Association);


  protected override bool HasWork()
  {
    // _oldValue is captured only here, so undo restores the value HasWork last read. With 3 stored
    // and 5 requested, it records 3 and returns true, and DoUndo later writes 3 back.
    _oldValue = ResolveTag().StoryStartValue;
    return _oldValue != _newValue;
  }


  protected override Command CreateShadowCommand()
  {
    var targetClone = ResolveTag().CloneShallow();
    // The shadow redirects only this tag's id to a shallow clone and sends every other id to the
    // original resolver.
    return new SetTagStoryStartValueCommand(id => id == _tagId ? targetClone : _resolveTag(id), _tagId, _newValue);
  }


  protected override void DoExecute() => ResolveTag().StoryStartValue = _newValue;
  protected override void DoUndo() => ResolveTag().StoryStartValue = _oldValue;


  private BaseTag ResolveTag() => _resolveTag(_tagId) ?? throw new HighLevelValidateException("The tag no longer exists.");
}
