/*
 * Quick-open result kinds, plus a flags filter with one bit per kind so filters combine with
 * bitwise OR.
 */
using System;

namespace Elvoro.AvaloniaUI.Shell.QuickOpen;

public enum QuickOpenResultKind
{
    Scene,
    Plan,
    BackgroundNote,
    Tag,
    Trait,
    Comment,
    Asset,
    Command,
    SceneNote
}

[Flags]
public enum QuickOpenFilter
{
    None = 0,
    Scenes = 1 << 0,
    Plans = 1 << 1,
    BackgroundNotes = 1 << 2,
    Tags = 1 << 3,
    Traits = 1 << 4,
    Comments = 1 << 5,
    Assets = 1 << 6,
    Commands = 1 << 7,
    SceneNotes = 1 << 8,
    /// <summary>
    /// All sets bits 0 through 8, so its value is 511; a member added above stays outside All until
    /// it is ORed in here.
    /// </summary>
    All = Scenes | Plans | BackgroundNotes | Tags | Traits | Comments | Assets | Commands | SceneNotes
}
