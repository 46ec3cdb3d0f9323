using System;

namespace Elvoro.VisualCore.Analytics.Diagnostics;

/// <summary>
/// Authored facts for one non-terminal path connection: the connection
/// identity, the number of consequences it carries and an optional reason.
/// </summary>
public readonly record struct ChoicePathConnectionFacts(
    Guid ConnectionId,
    int ConsequenceCount,
    string Reason = "");
