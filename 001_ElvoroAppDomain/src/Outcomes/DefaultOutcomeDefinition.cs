using Elvoro.Core.Ids;

namespace Elvoro.AppDomain.Outcomes;

/// <summary>
/// Authored description of a default outcome card.
/// </summary>
public sealed record DefaultOutcomeDefinition(
    Guid Id,
    string Name,
    string ColorHex,
    int RequiredSubjectCount,
    bool IsDirectional = false,
    OutcomeScalePolicy ScalePolicy = OutcomeScalePolicy.Optional,
    bool IsTerminal = false);
