/*
 * Activation outcome plus optional slot usage, slot limit and issued major.
 */
namespace Elvoro.AppDomain.Licensing;

public sealed record ActivationResult(
    ActivationOutcome Outcome,
    int? ActiveSlots,
    int? MaxSlots,
    int? IssuedMajor = null);
