namespace Elvoro.AppDomain.Outcomes;

/// <summary>
/// The magnitude policy for an <see cref="OutcomeKey"/> — its governing noun is owned by the
/// parent <c>OutcomeFolder</c>, like a tag's <c>TagType</c>. <see cref="Optional"/> is scalar
/// optional (some storytellers track stakes); <see cref="Required"/> is enforced at the bind
/// commit; <see cref="Disabled"/> is binary. Magnitude is an extremity-ladder magnitude; negative
/// — like door closure — is only ever a <c>Situation</c> prose flag — that binary flag is not
/// modeled in this slice.
/// </summary>
public enum OutcomeScalePolicy
{
    /// <summary>
    /// Explicit numbers keep stored values stable; reordering the members would otherwise silently
    /// change the meaning of saved policies.
    /// </summary>
    Optional = 0,
    Disabled = 1,
    Required = 2
}
