using System;

namespace Elvoro.VisualCore.Analytics.Threads;

/// <summary>
/// Per-tag presence across the four passage surfaces (Beat, Shift, Manuscript, Note).
/// Each surface is independently Solo / Relationship / None.
/// </summary>
[Flags]
public enum TagPassagePresenceCell : byte
{
    /// <summary>
    /// Each surface uses two bits, Solo and Relationship, so the four surfaces fill all eight bits
    /// of the byte; a new surface would need a wider underlying type.
    /// </summary>
    None = 0,
    ManuscriptSolo = 1 << 0,
    ManuscriptRelationship = 1 << 1,
    BeatSolo = 1 << 2,
    BeatRelationship = 1 << 3,
    ShiftSolo = 1 << 4,
    ShiftRelationship = 1 << 5,
    NoteSolo = 1 << 6,
    NoteRelationship = 1 << 7,
}
