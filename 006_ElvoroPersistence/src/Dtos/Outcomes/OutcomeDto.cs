/*
 * Persisted outcome definition: name, color, an optional required subject count, direction and
 * terminal flags, and a domain scale policy.
 */
namespace Elvoro.Persistence.Dtos.Outcomes;

using System;

using Elvoro.AppDomain.Outcomes;
using Elvoro.Persistence.Interfaces;

public sealed class OutcomeDto : IDto
{
    public Guid Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public string ColorHex { get; init; } = "#7A6F63";
    /// <summary>
    /// Null means no required count is stored, which is distinct from a count of zero.
    /// </summary>
    public int? RequiredSubjectCount { get; init; }
    public bool IsDirectional { get; init; }
    public OutcomeScalePolicy ScalePolicy { get; init; }
    public bool IsTerminal { get; init; }
}
