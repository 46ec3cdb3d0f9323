namespace Elvoro.AppDomain.Licensing;

public enum ActivationOutcome
{
    /// <summary>
    /// Server-confirmed. Candidate persisted and current.
    /// </summary>
    Active,

    /// <summary>
    /// These four carry no summary; Offline is the transport-level failure, while the other three
    /// are answers the server returned.
    /// </summary>
    Invalid,
    Revoked,
    SlotsExhausted,
    Offline,

    /// <summary>
    /// Signature verified but the trust root is not stamped. Shippable-equivalent
    /// rejection — an unstamped buildable build cannot be granted entitlement.
    /// </summary>
    Untrusted,

    /// <summary>
    /// Server-confirmed Active, but the atomic candidate write failed — the old
    /// file (if any) is still current. Callers cannot treat this as Active.
    /// </summary>
    NotPersisted,

    /// <summary>
    /// Signature verified and the license IS active, but its edition entitlement does not cover this
    /// product release's edition — the upgrade boundary. Log in and request an upgrade from the
    /// Activation/Update workspace; the current persisted state is left untouched.
    /// </summary>
    EditionUpgradeRequired,
}
