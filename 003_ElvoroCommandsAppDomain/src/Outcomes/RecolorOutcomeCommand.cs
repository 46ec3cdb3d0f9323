using System;
using Elvoro.AppDomain.Outcomes;
using Elvoro.Commands.AppDomain.Shared;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;

namespace Elvoro.Commands.AppDomain.Outcomes;

/// <summary>
/// Replaces an outcome color through the registry-relative entity resolver,
/// so the command is robust against the original instance
/// being rebound during host rebuilds.
/// </summary>
public class RecolorOutcomeCommand
    : PropertySetCommand<Outcome, string>
{
    public RecolorOutcomeCommand(Func<OutcomeRegistry> resolveRegistry, OutcomeId keyId, string newColorHex)
        : base(
            () => resolveRegistry().Keys.Get(keyId.Value),
            newColorHex,
            o => o.ColorHex,
            (o, v) => o.ColorHex = v,
            o => o.CloneShallow(),
            (a, b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase),
            changeAspects: ChangeAspects.Metadata)
    {
    }

    /// <summary>
    /// Creates a focused command from a registry, kept for callers that already
    /// hold the registry instance.
    /// </summary>
    public RecolorOutcomeCommand(OutcomeRegistry registry, Outcome key, string newColorHex)
        : this(() => registry, key.Id, newColorHex)
    {
    }

    public override string DisplayLabel => "Recolor outcome";
}
