using System;
using System.Collections.Immutable;

namespace Elvoro.VisualCore.Analytics.Diagnostics;

/// <summary>
/// Authored narrative identity for one non-terminal path focus node.
/// <see cref="IsChoice"/> is the authored distinction the coverage chain needs
/// (choice route branches vs beat route subgraphs); scene provenance is a
/// by-value snapshot of <see cref="Elvoro.VisualCore.NarrativeFocusNode.SceneIds"/> so the
/// diagnostics package stays free of the live document graph model.
/// </summary>
public readonly record struct ChoicePathFocusFacts(
    Guid FocusId,
    string Concept,
    bool IsChoice,
    ImmutableArray<Guid> SceneIds = default);
