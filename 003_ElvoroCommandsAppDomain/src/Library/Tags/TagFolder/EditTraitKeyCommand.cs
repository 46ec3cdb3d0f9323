/*
 * Edits a trait key's name and placeholder text in one undoable step. Both original values are
 * recorded at admission. The name is compared ignoring case and the placeholder text exactly. A
 * rename goes through the registry only when the names differ beyond case. The placeholder text is
 * always written, on execute and on undo.
 */
using System;
using Elvoro.AppDomain.Library.Tags.TagItems;
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Exceptions;
using Elvoro.Core.Support.Contracts.Commands.Attributes;

namespace Elvoro.Commands.AppDomain.Library.Tags.TagFolder;

[HistoryUndoable(nameof(DescribeChanges))]
public class EditTraitKeyCommand : Command
{
    private readonly Func<TagRegistry> _resolveRegistry;
    private readonly TraitKeyId _keyId;
    private readonly string _newName;
    private readonly string _newPlaceholderText;
    private string _originalName = string.Empty;
    private string _originalPlaceholderText = string.Empty;

    public EditTraitKeyCommand(Func<TagRegistry> resolveRegistry, TraitKeyId keyId, string newName, string newPlaceholderText)
    {
        _resolveRegistry = resolveRegistry;
        _keyId = keyId;
        _newName = newName;
        _newPlaceholderText = newPlaceholderText;
    }

    public EditTraitKeyCommand(TagRegistry registry, TraitKey key, string newName, string newPlaceholderText)
        : this(() => registry, key.Id, newName, newPlaceholderText)
    {
    }

    /// <summary>
    /// Looked up afresh from the registry on every access, so the command never holds on to a key
    /// object.
    /// </summary>
    private TraitKey TraitKey => _resolveRegistry().TraitKeys.Get(_keyId.Value);

    protected override void ValidateResolution()
    {
        base.ValidateResolution();
        // Reading the property makes the lookup run during resolution, before admission or
        // execution.
        _ = TraitKey;
    }

    protected override void ValidateAdmission()
    {
        base.ValidateAdmission();
        var key = TraitKey;
        _originalName = key.Name;
        _originalPlaceholderText = key.PlaceholderText;
    }

    /// <summary>
    /// Example: changing only "size" to "Size" with the same placeholder gives false, because the
    /// name test ignores case.
    /// </summary>
    protected override bool HasWork()
    {
        return !string.Equals(_originalName, _newName, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(_originalPlaceholderText, _newPlaceholderText, StringComparison.Ordinal);
    }

    protected override Command CreateShadowCommand()
    {
        // The shadow edits a deep clone, so running it leaves the live registry's keys untouched.
        var clone = _resolveRegistry().CloneDeep();
        return new EditTraitKeyCommand(() => clone, _keyId, _newName, _newPlaceholderText);
    }

    protected override void DoExecute()
    {
        var key = TraitKey;
        // A change only in case does not call RenameTraitKey, so the stored name keeps its old
        // case.
        if (!string.Equals(_originalName, _newName, StringComparison.OrdinalIgnoreCase))
        {
            _resolveRegistry().RenameTraitKey(key, _newName);
        }
        key.PlaceholderText = _newPlaceholderText;
    }

    protected override void DoUndo()
    {
        var key = TraitKey;
        // Compares against the key's current name rather than _newName, so undo renames only when
        // the name really differs from the original.
        if (!string.Equals(key.Name, _originalName, StringComparison.OrdinalIgnoreCase))
        {
            _resolveRegistry().RenameTraitKey(key, _originalName);
        }
        key.PlaceholderText = _originalPlaceholderText;
    }

    protected override void PrepareUndo()
    {
        base.PrepareUndo();
        // Example: after renaming "Size" to "Dimensions", if another key named "Size" is added,
        // undo is refused with this message.
        if (!string.Equals(TraitKey.Name, _originalName, StringComparison.OrdinalIgnoreCase) &&
            _resolveRegistry().TraitKeys.Exists(_originalName))
        {
            throw new HighLevelValidateException(
                $"A trait key named '{_originalName}' already exists. Rename it to undo this edit.");
        }
    }
}
