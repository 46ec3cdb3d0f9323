using System;

namespace Elvoro.VisualCore.Analytics.Diagnostics;

/// <summary>
/// Per-scene signals consumed by <see cref="DraftStatusMismatchCalculator"/>:
/// the scene's identity and title, its user-facing status label, whether
/// that status claims manuscript words, and the scene's word count.
/// </summary>
public readonly record struct DraftStatusMismatchSceneInput(
    Guid SceneId,
    string Title,
    string StatusLabel,
    bool StatusClaimsWords,
    int WordCount);
