/*
 * Sets a background note's title through the generic property-set command, supplying its getter,
 * its setter and a deep clone for the shadow, and reports the change as metadata rather than
 * content.
 */
using System;
using Elvoro.AppDomain.Library.Background;
using Elvoro.Commands.AppDomain.Shared;
using Elvoro.Core.CommandCore.Invalidation;

namespace Elvoro.Commands.AppDomain.Library.Background;

public class EditBackgroundNoteTitleCommand : PropertySetCommand<BackgroundNote, string>
{
    public EditBackgroundNoteTitleCommand(Func<BackgroundNote> resolveNote, string newTitle)
        : base(
            resolveNote,
            newTitle,
            note => note.Title,
            (note, value) => note.Title = value,
            note => note.CloneDeep(),
            changeAspects: ChangeAspects.Metadata) { }

    public EditBackgroundNoteTitleCommand(BackgroundNote note, string newTitle)
        : this(() => note, newTitle) { }
}
